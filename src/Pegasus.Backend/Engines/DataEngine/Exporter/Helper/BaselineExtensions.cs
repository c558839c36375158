using DataVectorInterfaces;

namespace Pegasus.Backend.Engines.DataEngine.Exporter.Helper
{
    /// <summary>The baseline correction absorbance as an extension (ExportHelper.GetBaselineCorrectionAbs).</summary>
    public static class BaselineExtensions
    {
        public static double GetBaselineCorrectionAbs(this IDataVector dataVector)
        {
            return ExportHelper.GetBaselineCorrectionAbs(dataVector);
        }
    }
}

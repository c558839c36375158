/*
 * Holds string constants that are compared against Measurement.MeasurementType values.
 */
namespace Pegasus.Backend.Core.DataObjects
{
    /// <summary>Values of Measurement.MeasurementType.</summary>
    public static class MeasurementType
    {
        public const string Blank = "Blank";
    }
}

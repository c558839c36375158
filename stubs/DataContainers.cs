// Stand-in for the DataContainers library: the wavelength-calibration and quantitation lines of a data vector.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataVectorInterfaces;

namespace DataContainers
{
    public static class ResultsCollection
    {
        public static bool GetWLCalibAndQuant(IDataVector dataVector, out List<string> lines)
        {
            lines = null;
            if (!(dataVector is DataVector vector))
            {
                return false;
            }
            var result = new List<string>();
            if (vector.WavelengthCalibration != null && vector.WavelengthCalibration.Length > 0)
            {
                result.Add("Wavelength calibration\t" + string.Join("\t", vector.WavelengthCalibration.Select(c => c.ToString(CultureInfo.InvariantCulture))));
            }
            if (vector.QuantResults != null)
            {
                result.AddRange(vector.QuantResults.Select(pair => pair.Key + "\t" + pair.Value));
            }
            if (result.Count == 0)
            {
                return false;
            }
            lines = result;
            return true;
        }
    }
}

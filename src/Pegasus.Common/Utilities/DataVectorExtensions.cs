using System.Collections.Generic;
using DataVectorInterfaces;

namespace Pegasus.Common.Utilities
{
    /// <summary>Pathlengths and baseline wavelength of a stored vector (see the DataVectorInterfaces stand-in).</summary>
    public static class DataVectorExtensions
    {
        /// <summary>Pedestal pathlength in mm; 1 mm when the vector does not carry it.</summary>
        public static double GetPedestalPathlength(this IDataVector dataVector)
        {
            return ValueOr((dataVector as DataVector)?.PedestalPathlengthMm, 1.0);
        }

        /// <summary>Cuvette pathlength in mm; 10 mm when the vector does not carry it.</summary>
        public static double GetCuvettePathlength(this IDataVector dataVector)
        {
            return ValueOr((dataVector as DataVector)?.CuvettePathlengthMm, 10.0);
        }

        /// <summary>Baseline correction wavelength in nm; NaN when the vector does not carry it.</summary>
        public static double GetBaseline(this IDataVector dataVector)
        {
            return ValueOr((dataVector as DataVector)?.BaselineWavelengthNm, double.NaN);
        }

        private static double ValueOr(double? value, double fallback)
        {
            return value.HasValue && !double.IsNaN(value.Value) ? value.Value : fallback;
        }
    }

    public static class DictionaryExtensions
    {
        /// <summary>The value's text; "" when the key is missing.</summary>
        public static string GetStringValueByKeyName(this Dictionary<string, object> dictionary, string key)
        {
            return dictionary != null && dictionary.TryGetValue(key, out object value) && value != null ? value.ToString() : string.Empty;
        }
    }
}

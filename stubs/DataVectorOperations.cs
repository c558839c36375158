// Stand-in for the DataVectorOperations library: spectrum helpers over DataVectorInterfaces vectors.
using DataVectorInterfaces;

namespace DataVectorOperations
{
    public static class VectorTools
    {
        public static void GetPointers(IDataVector dataVector, out IVectorAxis xAxis, out IVectorAxis yAxis)
        {
            dataVector.GetAxisByType(DimensionTypes.xAxis, out xAxis);
            dataVector.GetAxisByType(DimensionTypes.yAxis, out yAxis);
        }

        public static void GetXYPairs(ref IDataVector dataVector, ref IVectorAxis xAxis, ref IVectorAxis yAxis)
        {
            if (dataVector != null)
            {
                GetPointers(dataVector, out xAxis, out yAxis);
            }
        }

        public static bool ExtractElement(IDataVector dataVector, double wavelength, out double value)
        {
            value = double.NaN;
            if (dataVector == null)
            {
                return false;
            }
            GetPointers(dataVector, out IVectorAxis xAxis, out IVectorAxis yAxis);
            xAxis.GetData(out double[] x);
            yAxis.GetData(out double[] y);
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] == wavelength)
                {
                    value = y[i];
                    return true;
                }
                if (i + 1 < x.Length && (x[i] - wavelength) * (x[i + 1] - wavelength) < 0)
                {
                    value = y[i] + (y[i + 1] - y[i]) * (wavelength - x[i]) / (x[i + 1] - x[i]);
                    return true;
                }
            }
            return false;
        }
    }
}

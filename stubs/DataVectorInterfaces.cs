// Stand-in for the DataVectorInterfaces library: one stored spectrum ("data vector") and its axes.
//
// Stored vector format (the "IDataVector" blob entry): the JSV text of a Dictionary<int, string>.
// Keys 1 to 4, when present, come before 5, and 6 directly follows 5. A vector carries at least 1, 2, 5 and 6;
// the others are optional (an absent number reads as NaN).
//   key  meaning                                      value
//   1    x values (wavelengths, nm)                   JSV list of numbers, e.g. [220,230,240]
//   2    y values (absorbance), as many as key 1      JSV list of numbers, e.g. [0.512,0.431,0.25]
//   3    x axis unit text, long                       e.g. Wavelength (nm)
//   4    y axis unit text, long                       e.g. Absorbance
//   5    title (sample name)                          text
//   6    acquisition time, UTC                        ISO 8601 round-trip ("o"), e.g. 2024-03-01T10:15:00.0000000Z
//   7    x axis unit text, short                      e.g. nm
//   8    y axis unit text, short                      e.g. A (on a standard curve: the concentration unit)
//   9    pedestal pathlength, mm                      number, e.g. 1
//   10   cuvette pathlength, mm                       number, e.g. 10
//   11   baseline correction wavelength, nm           number, e.g. 340
//   12   baseline correction absorbance               number, e.g. 0.012; present = the vector carries the param
//        object UVCollectParameters.UVCollectStatus with this BaselineValue1
//   13   wavelength calibration coefficients          JSV list of numbers, e.g. [190,0.5,0.0001]
//   14   quantitation results (name to value)         JSV dictionary, e.g. {A260:0.512,260/280:1.9}
//        (13 and 14 are the lines DataContainers.ResultsCollection adds to a raw-scan export)
// Numbers use the invariant culture. A whole vector, written by hand:
//   {1:[220,230,240],2:[0.512,0.431,0.25],3:Wavelength (nm),4:Absorbance,5:Sample 1,6:2024-03-01T10:15:00.0000000Z,7:nm,8:A,9:1,11:340,12:0.012}
using System;
using System.Collections.Generic;
using System.Globalization;
using NServiceKit.Text;
using UVCollectParameters;

namespace DataVectorInterfaces
{
    public enum DimensionTypes
    {
        xAxis,
        yAxis,
        X = xAxis,
        Y = yAxis
    }

    public interface IVectorAxis
    {
        string AxisUnitTextLong { get; }
        string AxisUnitTextShort { get; }
        void GetData(out double[] data);
    }

    public interface IDataVector
    {
        string Title { get; }
        DateTime Time { get; }
        void GetAxisByType(DimensionTypes type, out IVectorAxis axis);
    }

    public interface IParamObjectList
    {
        object GetParamObjectByName(string name);
    }

    public class DataVector : IDataVector, IParamObjectList
    {
        private readonly Dictionary<int, string> fields;
        private readonly VectorAxis xAxis;
        private readonly VectorAxis yAxis;
        private readonly UVCollectStatus uvCollectStatus;

        public DataVector(Dictionary<int, string> fields)
        {
            this.fields = fields ?? throw new ArgumentNullException(nameof(fields));
            xAxis = new VectorAxis(ReadNumbers(1), Read(3), Read(7));
            yAxis = new VectorAxis(ReadNumbers(2), Read(4), Read(8));
            Title = Read(5);
            Time = Read(6) == null ? DateTime.MinValue : DateTime.Parse(Read(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            PedestalPathlengthMm = ReadNumber(9);
            CuvettePathlengthMm = ReadNumber(10);
            BaselineWavelengthNm = ReadNumber(11);
            if (Read(12) != null)
            {
                uvCollectStatus = new UVCollectStatus { BaselineValue1 = ReadNumber(12) };
            }
            WavelengthCalibration = Read(13) == null ? null : ReadNumbers(13);
            QuantResults = Read(14) == null ? null : TypeSerializer.DeserializeFromString<Dictionary<string, string>>(Read(14));
        }

        public string Title { get; }

        public DateTime Time { get; }

        public double PedestalPathlengthMm { get; }

        public double CuvettePathlengthMm { get; }

        public double BaselineWavelengthNm { get; }

        internal double[] WavelengthCalibration { get; }

        internal Dictionary<string, string> QuantResults { get; }

        public void GetAxisByType(DimensionTypes type, out IVectorAxis axis)
        {
            switch (type)
            {
                case DimensionTypes.xAxis:
                    axis = xAxis;
                    break;
                case DimensionTypes.yAxis:
                    axis = yAxis;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        public object GetParamObjectByName(string name)
        {
            return name == typeof(UVCollectStatus).FullName ? uvCollectStatus : null;
        }

        private string Read(int key)
        {
            return fields.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value) ? value : null;
        }

        private double ReadNumber(int key)
        {
            string text = Read(key);
            return text == null ? double.NaN : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private double[] ReadNumbers(int key)
        {
            string text = Read(key);
            return text == null ? new double[0] : TypeSerializer.DeserializeFromString<double[]>(text) ?? new double[0];
        }

        private sealed class VectorAxis : IVectorAxis
        {
            private readonly double[] values;

            public VectorAxis(double[] values, string unitTextLong, string unitTextShort)
            {
                this.values = values;
                AxisUnitTextLong = unitTextLong;
                AxisUnitTextShort = unitTextShort;
            }

            public string AxisUnitTextLong { get; }

            public string AxisUnitTextShort { get; }

            public int Length => values.Length;

            public void GetData(out double[] data)
            {
                data = (double[])values.Clone();
            }
        }
    }
}

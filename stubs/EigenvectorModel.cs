// Stand-in for the Eigenvector Research model runtime (a third-party chemometrics model interpreter that
// cannot be had). It evaluates linear models only, read from a text model file: each line
// "<variable> <b1> <b2> ... <bn>" adds one column to that output variable (e.g. yhat, T2, Q), the dot
// product of the input row with b. Lines starting with # are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Pegasus.Backend.ThirdParty.EigenvectorModel
{
    public class Matrix
    {
        private readonly double[,] values;

        public Matrix(int rows, int columns)
        {
            values = new double[rows, columns];
        }

        internal int Columns => values.GetLength(1);

        public double this[int row, int column]
        {
            get => values[row, column];
            set => values[row, column] = value;
        }
    }

    public class ModelResults
    {
        private readonly Dictionary<string, Matrix> variables;

        internal ModelResults(Dictionary<string, Matrix> variables)
        {
            this.variables = variables;
        }

        public Matrix getVar(string name)
        {
            return variables.TryGetValue(name, out Matrix variable)
                ? variable
                : throw new KeyNotFoundException("The model has no output variable " + name + ".");
        }
    }

    public class ModelInterpreter
    {
        private readonly Dictionary<string, List<double[]>> model = new Dictionary<string, List<double[]>>();

        public ModelInterpreter(string evmPath)
        {
            if (!File.Exists(evmPath))
            {
                throw new FileNotFoundException("Model file not found.", evmPath);
            }
            foreach (string line in File.ReadLines(evmPath).Where(l => !l.TrimStart().StartsWith("#")))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }
                if (!model.TryGetValue(parts[0], out List<double[]> columns))
                {
                    columns = new List<double[]>();
                    model.Add(parts[0], columns);
                }
                columns.Add(parts.Skip(1).Select(p => double.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray());
            }
            inputDataSize = model.Values.SelectMany(columns => columns).Select(b => b.Length).DefaultIfEmpty(0).Max();
        }

        public int inputDataSize { get; }

        public Matrix inputdata { get; set; }

        public ModelResults results { get; private set; }

        public void apply()
        {
            if (inputdata == null || inputdata.Columns != inputDataSize)
            {
                throw new InvalidOperationException("The model expects an input row of " + inputDataSize + " values.");
            }
            var variables = new Dictionary<string, Matrix>();
            foreach (KeyValuePair<string, List<double[]>> variable in model)
            {
                var output = new Matrix(1, variable.Value.Count);
                for (int j = 0; j < variable.Value.Count; j++)
                {
                    double[] b = variable.Value[j];
                    for (int i = 0; i < b.Length; i++)
                    {
                        output[0, j] += b[i] * inputdata[0, i];
                    }
                }
                variables.Add(variable.Key, output);
            }
            results = new ModelResults(variables);
        }
    }
}

// Stand-in for the Eigenvector Research model runtime (a third-party chemometrics model interpreter that
// cannot be had). It applies a linear latent-variable model (PLS/PCR kind) read from a text model file,
// one vector a line, numbers in the invariant culture, lines starting with # skipped:
//   regression <b1> ... <bn>      one line per predicted value: yhat_j = x . b_j
//   loadings <p1> ... <pn>        one line per latent variable: score t_k = x . p_k
//   scorevariances <v1> ... <vk>  the variance of each score: T2 = sum t_k^2 / v_k
// Q is the squared residual of the input row off the model: Q = sum_i (x_i - sum_k t_k p_k,i)^2.
// The results are the variables yhat (1 x predictions), T2 and Q (1 x 1).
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
            foreach (string line in File.ReadLines(evmPath).Where(l => !l.TrimStart().StartsWith("#")))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }
                if (!model.TryGetValue(parts[0], out List<double[]> vectors))
                {
                    vectors = new List<double[]>();
                    model.Add(parts[0], vectors);
                }
                vectors.Add(parts.Skip(1).Select(p => double.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray());
            }
            inputDataSize = Vectors("regression")[0].Length;
        }

        public int inputDataSize { get; }

        public Matrix inputdata { get; set; }

        public ModelResults results { get; private set; }

        public void apply()
        {
            double[] x = Enumerable.Range(0, inputDataSize).Select(i => inputdata[0, i]).ToArray();
            List<double[]> regression = Vectors("regression");
            List<double[]> loadings = Vectors("loadings");
            double[] scoreVariances = Vectors("scorevariances")[0];

            var yhat = new Matrix(1, regression.Count);
            for (int j = 0; j < regression.Count; j++)
            {
                yhat[0, j] = Dot(x, regression[j]);
            }
            double[] scores = loadings.Select(p => Dot(x, p)).ToArray();
            var t2 = new Matrix(1, 1);
            for (int k = 0; k < scores.Length; k++)
            {
                t2[0, 0] += scores[k] * scores[k] / scoreVariances[k];
            }
            var q = new Matrix(1, 1);
            for (int i = 0; i < x.Length; i++)
            {
                double residual = x[i] - Enumerable.Range(0, scores.Length).Sum(k => scores[k] * loadings[k][i]);
                q[0, 0] += residual * residual;
            }
            results = new ModelResults(new Dictionary<string, Matrix> { ["yhat"] = yhat, ["T2"] = t2, ["Q"] = q });
        }

        private List<double[]> Vectors(string name)
        {
            return model.TryGetValue(name, out List<double[]> vectors)
                ? vectors
                : throw new InvalidDataException("The model file has no " + name + " line.");
        }

        private static double Dot(double[] x, double[] b)
        {
            double sum = 0;
            for (int i = 0; i < x.Length; i++)
            {
                sum += x[i] * b[i];
            }
            return sum;
        }
    }
}

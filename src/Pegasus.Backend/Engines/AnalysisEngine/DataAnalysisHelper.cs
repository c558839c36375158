/*
 * Flattens the two-level SpectrumResults tree into one dictionary that maps each item's first
 * report parameter name to its value.
 */
using System.Collections.Generic;
using ParamProperties;
using RobsonDefines;

namespace Pegasus.Backend.Engines.AnalysisEngine
{
    public static class DataAnalysisHelper
    {
        /// <summary>The quant results as one dictionary: every item of every group, by its name.</summary>
        public static Dictionary<string, object> GetQuantResultDictionary(SpectrumResults spectrumResults)
        {
            var result = new Dictionary<string, object>();
            foreach (IReportable group in spectrumResults.SubComponents)
            {
                foreach (IReportable item in group.SubComponents)
                {
                    // Items that have no report parameters are skipped. Only parameter 0 of each
                    // item is used.
                    if (item.GetReportParamCount() > 0)
                    {
                        // The indexer assignment lets a name repeated across groups overwrite the
                        // earlier value instead of throwing.
                        result[item.GetReportParamName(0)] = item.GetReportParamValue(0);
                    }
                }
            }
            return result;
        }
    }
}

/*
 * Static helpers turn a sample's data vector and application settings into export values: a
 * baseline from the sample's UV collect status, a readable application type name, a path length
 * written onto a BaseAppDataInfo, and protein coefficient and molecular weight strings chosen by
 * application type. The methods share no state and can be called in any order. Only
 * SetPedestalPathLength changes its argument; the others return a string or a double.
 */
using System;
using System.Globalization;
using DataVectorInterfaces;
using Pegasus.Common.Utilities;
using UVCollectParameters;

namespace Pegasus.Backend.Engines.DataEngine.Exporter;

public static class ExportHelper
{
    /// <summary>
    /// Returns NaN when the vector is not an IParamObjectList or holds no UVCollectStatus under
    /// that parameter name, so callers must test with double.IsNaN rather than compare against a
    /// number. Otherwise the result is BaselineValue1.
    /// </summary>
    public static double GetBaselineCorrectionAbs(IDataVector dvSample)
    {
        var paramObjectList = dvSample as IParamObjectList;
        double baselineValue = double.NaN;
        if (paramObjectList == null)
        {
            return baselineValue;
        }

        var uvCollectStatus = paramObjectList.GetParamObjectByName("UVCollectParameters.UVCollectStatus") as UVCollectStatus;
        if (uvCollectStatus != null)
        {
            baselineValue = uvCollectStatus.BaselineValue1;
        }

        return baselineValue;
    }

    /// <summary>
    /// Matching ignores case, but an unmatched value comes back in its original casing because
    /// result is copied before uppercasing. For example "abs" gives "1 Abs = 1mg / mL",
    /// "ProteinA205Method31" gives "31", and "Bsa" stays "Bsa".
    /// </summary>
    public static string? GetActualApplicationTypeName(string? appType)
    {
        if (appType == null)
        {
            return null;
        }

        var result = appType;
        appType = appType.ToUpperInvariant();
        if (appType == "Abs".ToUpperInvariant())
        {
            result = "1 Abs = 1mg / mL";
        }

        if (appType.ToLower().Equals("ProteinA205Method31".ToLower()))
        {
            return "31";
        }

        if (appType.ToLower().Equals("ProteinA205MethodScopes".ToLower()))
        {
            return "Scopes";
        }

        if (appType.ToLower().Equals("ProteinA205MethodOther".ToLower()))
        {
            return "Other";
        }

        return result;
    }

    /// <summary>
    /// Stores the path length as an int in thousandths and builds its label. The cuvette branch
    /// returns early, so the pedestal flags are ignored there; a cuvette value of 10.0 gives 10000
    /// and "10 mm".
    /// </summary>
    public static void SetPedestalPathLength(IDataVector dvSampleVector, BaseAppDataInfo dataInfo)
    {
        if (dataInfo.UseCuvette)
        {
            dataInfo.PedestalPathLength = (int)(dvSampleVector.GetCuvettePathlength() * 1000.0);
            dataInfo.PedestalPathLengthString = dvSampleVector.GetCuvettePathlength().ToString("F0", CultureInfo.CurrentCulture) + " mm";
            return;
        }

        // The cast truncates, so a pedestal value of 0.0325 stores 32 and the label shows 0.032.
        // The final else label is fixed at "1 mm" whatever was measured.
        dataInfo.PedestalPathLength = (int)(dvSampleVector.GetPedestalPathlength() * 1000.0);
        if (dataInfo.AutoPathlength)
        {
            dataInfo.PedestalPathLengthString = "Auto " + (dataInfo.PedestalPathLength * 0.001).ToString() + " mm";
        }
        else if (dataInfo.UseAnalyticalWavelength)
        {
            dataInfo.PedestalPathLengthString = "@" + dataInfo.AnalyticalWavelength.ToString("F0", CultureInfo.CurrentCulture) + " " + (dataInfo.PedestalPathLength * 0.001).ToString() + " mm";
        }
        else
        {
            dataInfo.PedestalPathLengthString = "1 mm";
        }
    }

    /// <summary>
    /// The switch is case-sensitive. Preset proteins and OtherProteinE1 give an empty string, while
    /// OtherProteinEmw and any other type give data with two decimals, so 66.4321 becomes "66.43".
    /// GetProteinMolWeight follows the same rules.
    /// </summary>
    public static string? GetProteinExtCoeff1000(string applicationType, double data)
    {
        try
        {
            switch (applicationType)
            {
                case "Abs":
                case "Bsa":
                case "LgG":
                case "Lysozyme":
                    return "";
                case "OtherProteinE1":
                    return "";
                case "OtherProteinEmw":
                    return data.ToString("F2", CultureInfo.InvariantCulture);
                default:
                    return data.ToString("F2", CultureInfo.InvariantCulture);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return string.Empty;
        }
    }

    public static string? GetProteinMolWeight(string applicationType, double data)
    {
        try
        {
            switch (applicationType)
            {
                case "Abs":
                case "Bsa":
                case "LgG":
                case "Lysozyme":
                    return "";
                case "OtherProteinE1":
                    return "";
                case "OtherProteinEmw":
                    return data.ToString("F2", CultureInfo.InvariantCulture);
                default:
                    return data.ToString("F2", CultureInfo.InvariantCulture);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// Mirrors the two methods above. Preset proteins get fixed coefficients, OtherProteinE1 and
    /// unknown types get data formatted to two decimals, and OtherProteinEmw is left empty.
    /// </summary>
    public static string? GetProteinExtCoeff(string applicationType, double data)
    {
        try
        {
            switch (applicationType)
            {
                case "Abs":
                    return "10.0";
                case "Bsa":
                    return "6.7";
                case "LgG":
                    return "13.7";
                case "Lysozyme":
                    return "26.4";
                case "OtherProteinE1":
                    return data.ToString("F2", CultureInfo.InvariantCulture);
                case "OtherProteinEmw":
                    return "";
                default:
                    return data.ToString("F2", CultureInfo.InvariantCulture);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return string.Empty;
        }
    }
}

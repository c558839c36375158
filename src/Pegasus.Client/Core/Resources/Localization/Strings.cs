namespace Pegasus.Client.Core.Resources.Localization
{
    /// <summary>The client's localized texts the exporters print (English).</summary>
    public static class Strings
    {
        public static string strA562 => "A562";

        public static string strA595 => "A595";

        public static string strA650 => "A650";

        public static string strA660 => "A660";

        /// <summary>Also a result key of the analysis engine (strConcentration + "Raw").</summary>
        public static string strConcentration => "Concentration";
    }
}

namespace Pegasus.Common.Constants
{
    /// <summary>The application major types an export is asked for (ExportDataParameter.ApplicationMajorType).</summary>
    public static class ApplicationMajorType
    {
        public const string Colorimetrics = "Colorimetrics";
        public const string Diagnostics = "Diagnostics";
    }

    /// <summary>The application types an export is asked for (ExportDataParameter.ApplicationType).</summary>
    public static class ApplicationType
    {
        public const string DiagnosticsPV = "DiagnosticsPV";
        public const string DiagnosticsIntensityCheck = "DiagnosticsIntensityCheck";
    }

    /// <summary>Standard-curve fit types; a name equals the stored WorkflowArgs "fittype" text.</summary>
    public enum ColorimetricsCurveType
    {
        Linear,
        Custom
    }
}

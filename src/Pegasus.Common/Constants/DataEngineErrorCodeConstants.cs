/*
 * The error fields are static and not readonly, so a change to one ErrorInfo's DetailErrorMessage
 * is seen by all code that uses it.
 */
namespace Pegasus.Common.Constants
{
    public class ErrorInfo
    {
        public string DetailErrorMessage { get; set; }
    }

    public static class DataEngineErrorCodeConstants
    {
        public static ErrorInfo MeasurementQueryCommandError = new ErrorInfo();

        public static ErrorInfo AddOrUpdateChemometricMethodCommandError = new ErrorInfo();
    }
}

/*
 * String keys for monitor entries; OligoSequence equals ResultSetKeyNames.OligoSequence.
 */
namespace Pegasus.Backend.Engines.DataEngine.Exporter;

public static class MonitorKeyNames
{
    public const string OligoSequence = "OligoSequence";

    public const string Baseline = "Baseline";

    public const string Location = "Location";

    public const string PathLength = "PathLength";
}

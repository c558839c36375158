// Stand-in placeholders: outside namespaces that the data engine's files import but use nothing from.
// Each needs one type so that its using directive compiles.

namespace DataStorage.SharedObjects.Enum { internal static class Placeholder { } }
namespace DataStorage.SharedObjects.Data { internal static class Placeholder { } }
namespace DataStorage.SharedObjects.AlertSystem.AlertAttributes { internal static class Placeholder { } }
namespace UVCollectParameters.Interface { internal static class Placeholder { } }
namespace UVCollectParameters.Contracts { internal static class Placeholder { } }
namespace UVCollect { internal static class Placeholder { } }
namespace IRSpectra { internal static class Placeholder { } }
namespace ParamObject { internal static class Placeholder { } }
namespace AnalysisEngine.Objects { internal static class Placeholder { } }
namespace Pegasus.Backend.ThirdParty.ModelExporter { internal static class Placeholder { } }

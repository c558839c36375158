// Namespaces that the engine's files import and use nothing from: each holds one placeholder.

namespace Pegasus.Common.Constants.Engines { internal static class Placeholder { } }
namespace Pegasus.Common.Constants.Repositories { internal static class Placeholder { } }
namespace Pegasus.Common.Constants.Resources.Language { internal static class Placeholder { } }
namespace Pegasus.Common.Contracts.DataEngine.Messages { internal static class Placeholder { } }
namespace Pegasus.Common.Utilities.ExceptionLogging { internal static class Placeholder { } }
namespace Pegasus.Common.Contracts.DataEngine.TransferObjects { internal static class Placeholder { } }

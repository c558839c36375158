/*
 * Hooks the data engine into the engine framework. It listens on the "data-engine" queue, shares a
 * single DataManagementHandler through the Unity container, and supplies the assembly holding
 * MeasurementMapping for database mapping. The start and stop hooks do no work.
 */
using System.Collections.Generic;
using System.Reflection;
using Pegasus.Common.Constants.Engines;
using Pegasus.Common.Contracts.BaseDefinitions;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.DataEngine.Messages;
using Pegasus.Common.Contracts.Instrument;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Backend.Core.DataObjects;
using NDO;
using Pegasus.Common.Constants;
using Pegasus.Common.Constants.Repositories;
using Unity;
using Unity.Resolution;
using System.Threading.Tasks;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class DataEngineModule : BaseEngineModule, IHasDatabaseMapping
    {
        public DataEngineModule(IUnityContainer container)
            : base(container)
        {
        }

        protected override void DerivedServiceStopped()
        {
        }

        protected override void DerivedInitialize()
        {
            // Resolving the handler and registering that instance makes later resolutions return
            // the same object. This only holds for resolutions made after initialization.
            Container.RegisterInstance(Container.Resolve<DataManagementHandler>());
        }

        protected override Task DerivedServiceStarted()
        {
            return Task.CompletedTask;
        }

        public override string QueueName
        {
            get { return "data-engine"; }
        }

        public IEnumerable<Assembly> DatabaseMappingAssemblies => new[]
        {
            typeof(MeasurementMapping).Assembly
        };
    }
}

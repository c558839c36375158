/*
 * Runs the data engine over text lines. The constructor builds the container, opens the NHibernate
 * session factory from the module's mapping assemblies, and registers the factory, the generic
 * repository and the bus; only after that does it initialize and start the module. Handle turns
 * one line into a contract message and dispatches it on the bus, writing any line it cannot use to
 * the error writer and dropping it. Dispose stops the module before it disposes the session
 * factory and the container.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NHibernate;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Common.MessagingInterfaces;
using Unity;

namespace Pegasus.Backend.Engines.DataEngine
{
    /// <summary>
    /// The running engine: container, database, bus and <see cref="DataEngineModule"/>, reading
    /// commands as lines "&lt;ClassName&gt; &lt;JSON&gt;" and writing the published events to the output.
    /// </summary>
    public class DataEngineHost : IDisposable
    {
        private readonly UnityContainer _container = new UnityContainer();
        private readonly DataEngineModule _module;
        private readonly InProcessBus _bus;
        private readonly ISessionFactory _sessionFactory;
        private readonly TextWriter _errors;

        public DataEngineHost(string databaseFile, TextWriter output, TextWriter errors)
        {
            _errors = errors;
            _module = new DataEngineModule(_container);
            _sessionFactory = Database.CreateSessionFactory(databaseFile, _module.DatabaseMappingAssemblies);
            _bus = new InProcessBus(output, errors);
            _container.RegisterInstance(_sessionFactory);
            _container.RegisterType(typeof(IRepository<>), typeof(NHibernateRepository<>));
            _container.RegisterInstance(_bus);
            // The same bus instance resolves both as InProcessBus and as IPublishEndpoint.
            _container.RegisterInstance<IPublishEndpoint>(_bus);
            _module.Initialize();
            // Start is waited on synchronously, so the constructor returns only once the module
            // has started.
            _module.Start().GetAwaiter().GetResult();
        }

        public async Task Handle(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return;
            }
            int space = line.IndexOf(' ');
            // With no space the whole line is the class name and the message is read from "{}".
            // For example, the line "DyeQueryCommand" alone gives className "DyeQueryCommand".
            string className = space < 0 ? line : line.Substring(0, space);
            var type = MessageJson.FindContractClass(className);
            if (type == null)
            {
                _errors.WriteLine($"Unknown command '{className}', line skipped.");
                return;
            }
            object message;
            try
            {
                message = MessageJson.Deserialize(space < 0 ? "{}" : line.Substring(space + 1), type);
            }
            catch (Exception e)
            {
                _errors.WriteLine($"The JSON of '{className}' does not parse, line skipped: {e.Message}");
                return;
            }
            // Dispatch returns false only when no subscribed type matches the message. A handler
            // that throws still counts as handled, because the bus reports the failure itself.
            if (!await _bus.Dispatch(message))
            {
                _errors.WriteLine($"No handler for '{className}', line skipped.");
            }
        }

        public void Dispose()
        {
            _module.Stop();
            _sessionFactory.Dispose();
            _container.Dispose();
        }
    }
}

/*
 * Lets an engine module run Initialize, then Start, then Stop. Initialize calls the subclass's
 * setup first and then wires message handlers. For each concrete class implementing IHandle<T>,
 * one instance is resolved from the container and subscribed to the in-process bus for every
 * message type it handles. The subclass supplies the setup, start and stop steps and decides what
 * they do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Pegasus.Common.MessagingInterfaces;
using Unity;

namespace Pegasus.Common.Contracts.BaseDefinitions
{
    /// <summary>
    /// An engine: initialize runs <see cref="DerivedInitialize"/>, then subscribes every class of the
    /// module's assembly that implements IHandle&lt;T&gt;, resolved from the container, to the bus.
    /// </summary>
    public abstract class BaseEngineModule
    {
        protected BaseEngineModule(IUnityContainer container)
        {
            Container = container;
        }

        protected IUnityContainer Container { get; }

        public abstract string QueueName { get; }

        public void Initialize()
        {
            // This runs first, so any registrations it adds to the container exist before the
            // handlers are resolved below.
            DerivedInitialize();
            var bus = Container.Resolve<InProcessBus>();
            // The types are scanned from the concrete subclass's assembly, not from this class's
            // assembly.
            foreach (var handlerType in GetType().Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                var messageTypes = handlerType.GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHandle<>))
                    .Select(i => i.GetGenericArguments()[0]).ToList();
                if (messageTypes.Count == 0)
                {
                    continue;
                }
                // The class is resolved once. The same instance then handles every message of all
                // its message types.
                var handler = Container.Resolve(handlerType);
                foreach (var messageType in messageTypes)
                {
                    // Handle is looked up on the closed interface, so a class that implements
                    // several IHandle<T> gets the right method for each type, even when it
                    // implements them explicitly.
                    var handle = typeof(IHandle<>).MakeGenericType(messageType).GetMethod("Handle");
                    // The delegate casts the result of Handle to Task. An exception thrown
                    // synchronously inside Handle reaches the bus wrapped in a
                    // TargetInvocationException.
                    bus.Subscribe(messageType, message => (Task)handle.Invoke(handler, new[] { message }));
                }
            }
        }

        public Task Start()
        {
            return DerivedServiceStarted();
        }

        public void Stop()
        {
            DerivedServiceStopped();
        }

        protected abstract void DerivedInitialize();

        protected abstract Task DerivedServiceStarted();

        protected abstract void DerivedServiceStopped();
    }

    public interface IHasDatabaseMapping
    {
        IEnumerable<Assembly> DatabaseMappingAssemblies { get; }
    }

    public enum EnumDatabaseUpdateCategory
    {
        BlobData
    }
}

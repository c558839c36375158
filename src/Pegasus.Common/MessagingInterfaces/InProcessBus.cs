using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Pegasus.Common.MessagingInterfaces
{
    /// <summary>
    /// The in-process bus: a published message is written to the output as one line
    /// "&lt;TypeName&gt; &lt;JSON&gt;" and delivered to every local handler of its type. A handler that
    /// throws is reported on the error writer; the other handlers and the publisher go on.
    /// </summary>
    public class InProcessBus : IPublishEndpoint
    {
        private readonly Dictionary<Type, List<Func<object, Task>>> _handlers = new Dictionary<Type, List<Func<object, Task>>>();
        private readonly TextWriter _output;
        private readonly TextWriter _errors;

        public InProcessBus(TextWriter output, TextWriter errors)
        {
            _output = output;
            _errors = errors;
        }

        public void Subscribe(Type messageType, Func<object, Task> handler)
        {
            if (!_handlers.TryGetValue(messageType, out var list))
            {
                _handlers[messageType] = list = new List<Func<object, Task>>();
            }
            list.Add(handler);
        }

        public async Task Publish<T>(T message) where T : class
        {
            lock (_output)
            {
                _output.WriteLine(typeof(T).Name + " " + MessageJson.Serialize(message));
                _output.Flush();
            }
            await Deliver(typeof(T), message);
        }

        /// <summary>Hands a received message to the handlers of every message type it is.</summary>
        public async Task<bool> Dispatch(object message)
        {
            var types = _handlers.Keys.Where(t => t.IsInstanceOfType(message)).ToList();
            foreach (var type in types)
            {
                await Deliver(type, message);
            }
            return types.Count > 0;
        }

        private async Task Deliver(Type messageType, object message)
        {
            if (_handlers.TryGetValue(messageType, out var list))
            {
                foreach (var handler in list.ToList())
                {
                    try
                    {
                        await handler(message);
                    }
                    catch (Exception e)
                    {
                        _errors.WriteLine($"The handler of '{message.GetType().Name}' failed: {((e as TargetInvocationException)?.InnerException ?? e).Message}");
                    }
                }
            }
        }
    }
}

/*
 * Contracts for handling one message type and publishing class-typed messages asynchronously.
 */
using System.Threading.Tasks;

namespace Pegasus.Common.MessagingInterfaces
{
    public interface IHandle<T>
    {
        Task Handle(T message);
    }

    public interface IPublishEndpoint
    {
        Task Publish<T>(T message) where T : class;
    }
}

/*
 * Contract for a handler that HubManager calls with each emitted payload of type T.
 */
using System.Threading.Tasks;

namespace Sakura.Core.Common;
public interface IHubHandler<T>
{
    Task Handle(T payload);
}

/*
 * Thrown by SimpleEntityControl.UpdateSettings when the transport is not in Work state.
 */
namespace Sakura.Core.Exceptions
{
    public class TransportNotValidStateException: SakuraException {}
}

namespace Sakura.Modules.EntityControl.Interfaces
{
    /// <summary>
    /// Requests from outside systems to the units; the controller that takes it has no actions yet.
    /// </summary>
    public interface IExternalRequestService
    {
    }
}

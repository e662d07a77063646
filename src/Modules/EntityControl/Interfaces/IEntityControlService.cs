/*
 * Generic entity control by id: sync and read settings, run a named command with an optional
 * payload, write a tag and read status; GetStatus is the one synchronous call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Core.Entity;

namespace Sakura.Modules.EntityControl.Interfaces
{
    public interface IEntityControlService
    {
        Task<bool> SyncSettings(int entityId);
        Task<object> ReadSettingAsync(int entityId);
        Task<bool> RunCommand(int entityId, string commandName, Dictionary<string, object> payload = null);
        Task WriteTag(int entityId, TagModel tag);
        object GetStatus(int entityId);
    }
}

/*
 * Sends HTTP requests to configured URLs whenever a hub event matches a notification rule. Setup
 * and Updated keep a list of active integrations with their parsed configs. NewEvent reads that
 * list under the same lock and sends the requests one at a time, blocking, so an event's notices
 * are sent before the next list change or event is handled.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using Newtonsoft.Json;
using Sakura.Core.Locale;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Models;
using Sakura.Modules.Integration.Models.Notification;

namespace Sakura.Modules.Integration.Managers;

public class IntegrationNotificationManager
{
    private readonly EventManager _eventManager;
    private readonly List<ItemMeta> _metaItems;
    /// <summary>
    /// One client is reused for every request.
    /// </summary>
    private readonly HttpClient _httpClient;

    private readonly object _syncObject = new();

    public IntegrationNotificationManager(EventManager eventManager)
    {
        _metaItems = new List<ItemMeta>();
        _httpClient = new HttpClient();
        _eventManager = eventManager;
    }

    private class ItemMeta
    {
        public IntegrationModel Item { get; set; }
        public IntegrationNotificationModel Config { get; set; }
    }

    public void Setup(IEnumerable<IntegrationModel> items)
    {
        lock (_syncObject)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }

    /// <summary>
    /// The cases match the Modbus manager: start when new, stop when inactive or deleted, and
    /// otherwise restart to load the new config.
    /// </summary>
    public void Updated(IntegrationModel item)
    {
        lock (_syncObject)
        {
            var existItem = _metaItems.FirstOrDefault(u => u.Item.Id == item.Id);
            if (item.IsActual && item.Deleted == null && existItem == null)
            {
                Add(item);
                return;
            }

            if (!item.IsActual || item.Deleted != null)
            {
                Remove(item);
                return;
            }

            Remove(item);
            Add(item);
        }
    }

    /// <summary>
    /// Every group of every tracked integration whose Event equals the action gets one request, so
    /// one event can cause several.
    /// </summary>
    public void NewEvent(EventModel payload)
    {
        lock (_syncObject)
        {
            foreach (var meta in _metaItems)
            {
                foreach (var group in meta.Config.Groups)
                {
                    if (group.Event != payload.Action)
                    {
                        continue;
                    }

                    var message = EventActionLocale.FormatDescription(payload.Action, payload.Payload);
                    // The ${message} placeholder gets the URL-escaped text, so "Door open" becomes
                    // "Door%20open"; a null message inserts nothing.
                    var url = group.Url.Replace("${message}", Uri.EscapeDataString(message ?? string.Empty));
                    try
                    {
                        // A non-success status throws here and is handled like a network failure.
                        _httpClient.GetAsync(url).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                    }
                    catch (Exception ex)
                    {
                        // A failed request is recorded against its integration, and the remaining
                        // groups are still sent. A failed notice of an integration error is not
                        // recorded: that error would be noticed again, without end.
                        if (payload.Action != EventAction.ErrorIntegration)
                        {
                            _eventManager.Add(EventAction.ErrorIntegration, new { meta.Item.Id, meta.Item.Description, meta.Item.Type, ErrorMessage = ex.Message }, null, meta.Item.Id);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A config that cannot be read (bad JSON, no Groups) is reported as ErrorIntegration and the
    /// integration is not tracked, so Setup goes on with the remaining items and the start with it.
    /// </summary>
    private void Add(IntegrationModel item)
    {
        try
        {
            var meta = new ItemMeta
            {
                Item = item,
                Config = JsonConvert.DeserializeObject<IntegrationNotificationModel>(item.Config)
            };
            // A config with an empty Groups list is ignored, and no start event is recorded.
            if (!meta.Config.Groups.Any())
            {
                return;
            }

            _metaItems.Add(meta);
            _eventManager.Add(EventAction.StartIntegration, new { item.Id, item.Description, item.Type }, null, item.Id);
        }
        catch (Exception ex)
        {
            _eventManager.Add(EventAction.ErrorIntegration, new { item.Id, item.Description, item.Type, ErrorMessage = ex.Message }, null, item.Id);
        }
    }

    /// <summary>
    /// An untracked item records no stop event.
    /// </summary>
    private void Remove(IntegrationModel item)
    {
        var meta = _metaItems.FirstOrDefault(u => u.Item.Id == item.Id);
        if (meta == null)
        {
            return;
        }

        _eventManager.Add(EventAction.StopIntegration, new { item.Id, item.Description, item.Type }, null, item.Id);
        _metaItems.Remove(meta);
    }
}

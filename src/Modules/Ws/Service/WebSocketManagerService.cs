/*
 * Keeps a registry of connected sockets and a map from topic to subscriber list. It parses client
 * subscribe and unsubscribe commands and sends each topic's subscribers JSON envelopes of the form
 * {topic, data, instance}. Because it is a singleton, the middleware and all handlers share the
 * same maps. The dictionaries are concurrent, but the Lists inside them are only read or changed
 * under _syncObject.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Sakura.Modules.Ws.Service;

public class WebSocketManagerService
{
    /// <summary>
    /// Keys are new GUIDs. OnDisconnected finds a socket's key by scanning for the socket
    /// reference.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebSocket> _sockets = new ();
    /// <summary>
    /// A topic entry is created on its first subscribe and is never removed, even once its list is
    /// empty.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<WebSocket>> _topics = new ();
    private readonly JsonSerializerSettings _jsonSerializerSettings;

    private readonly object _syncObject = new ();
    
    public WebSocketManagerService()
    {
        // Properties are serialized in camelCase and enums as their names, and reference loops are
        // skipped instead of throwing during serialization.
        _jsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver {NamingStrategy = new CamelCaseNamingStrategy()},
            Formatting = Formatting.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };
        _jsonSerializerSettings.Converters.Add(new StringEnumConverter());
    }

    public void OnConnected(WebSocket socket)
    {
        _sockets.TryAdd(CreateConnectionId(), socket);
    }

    public async Task OnDisconnected(WebSocket socket)
    {
        var id = _sockets.FirstOrDefault(u => u.Value == socket).Key;
        _sockets.TryRemove(id, out _);

        lock (_syncObject)
        {
            // Only the Lists change inside this loop, never the dictionary being enumerated.
            foreach (var u in _topics)
            {
                if (_topics[u.Key].Contains(socket))
                {
                    _topics[u.Key].Remove(socket);
                }
            }
        }

        // Last, so a close that fails leaves the socket in no list; an aborted socket cannot be closed.
        if (socket.State != WebSocketState.Aborted)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "...", CancellationToken.None);
        }
    }

    public async Task SendMessageToTopic(string topic, object data, int? instanceId)
    {
        // Topics that have never been subscribed to cost no serialization. A topic whose list has
        // emptied still serializes and then sends to nobody.
        if (!_topics.ContainsKey(topic))
            return;

        var json = JsonConvert.SerializeObject(new { topic, data, instance = instanceId }, _jsonSerializerSettings);

        List<WebSocket> subscribers;
        lock (_syncObject)
        {
            // Copying the list under the lock lets the awaited sends run outside it, so a
            // concurrent subscribe cannot change the list while it is being enumerated.
            subscribers = _topics[topic].ToList();
        }

        foreach (var u in subscribers)
        {
            // Sends run one after another, so a slow client delays the subscribers after it.
            await SendMessageAsync(u, json);
        }
    }

    /// <summary>
    /// A command such as {"subscribe":"eu"} adds the socket to that topic once, ignoring
    /// duplicates. {"unsubscribe":"eu"} removes it. When both keys are present, only subscribe
    /// applies. Any other JSON is ignored.
    /// </summary>
    public async void ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
    {
        try
        {
            var json = Encoding.UTF8.GetString(buffer);
            var message = JObject.Parse(json);

            lock (_syncObject)
            {
                if (message.ContainsKey("subscribe"))
                {
                    var topic = message.Value<string>("subscribe");
                    if (_topics.ContainsKey(topic))
                    {
                        if (!_topics[topic].Contains(socket))
                        {
                            _topics[topic].Add(socket);
                        }
                    }
                    else
                    {
                        // TryAdd runs inside the lock, so two first subscribers to the same topic
                        // cannot both create its list.
                        _topics.TryAdd(topic, new List<WebSocket>{socket});
                    }
                }
                else if (message.ContainsKey("unsubscribe"))
                {
                    var topic = message.Value<string>("unsubscribe");
                    if (_topics.ContainsKey(topic))
                    {
                        _topics[topic].Remove(socket);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // When parsing fails, for example on a non-JSON frame, the exception text is sent back
            // to that client as a text message.
            await SendMessageAsync(socket, ex.ToString());
        }
    }

    protected async Task SendMessageAsync(WebSocket socket, string message)
    {
        if (socket == null)
        {
            return;
        }

        // Closed or aborted sockets are skipped silently and stay in their topic lists until
        // OnDisconnected removes them.
        if (socket.State == WebSocketState.Open)
        {
            byte[] array = Encoding.UTF8.GetBytes(message);
            await socket.SendAsync(new ArraySegment<byte>(array, 0, array.Length), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
        }
    }

    protected static string CreateConnectionId()
    {
        return Guid.NewGuid().ToString();
    }
}

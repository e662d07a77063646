/*
 * Turns WebSocket requests into long-lived connections managed by WebSocketManagerService and
 * passes every other request on down the pipeline. Invoke accepts and registers the socket.
 * Receive then reads frames until the socket is no longer Open. Text frames go to the service as
 * subscription commands, and close frames trigger disconnect cleanup.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using Sakura.Modules.Ws.Service;

namespace Sakura.Modules.Ws.Middlewares;

public class WebSocketManagerMiddleware
{
    private readonly RequestDelegate _next;
    private readonly WebSocketManagerService _service;

    public WebSocketManagerMiddleware(RequestDelegate next, WebSocketManagerService service)
    {
        _next = next;
        _service = service;
    }

    public async Task Invoke(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            await _next.Invoke(context);
            return;
        }

        var socket = await context.WebSockets.AcceptWebSocketAsync();
        // Registration happens before the loop starts, so OnDisconnected can find the socket's id
        // when the close frame arrives.
        _service.OnConnected(socket);
        await Receive(socket, async (result, buffer) =>
        {
            if (result.MessageType == WebSocketMessageType.Text)
            {
                // ReceiveAsync is async void and is not awaited. The next frame can be read while
                // this one is still being handled, and its errors are dealt with inside the
                // service.
                _service.ReceiveAsync(socket, result, buffer);
                return;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                // OnDisconnected closes the socket unless it was aborted, so its state leaves Open
                // and the while loop in Receive ends.
                await _service.OnDisconnected(socket);
                return;
            }
        });
    }
    
    protected async Task Receive(WebSocket socket, Func<WebSocketReceiveResult, byte[], Task> handleMessage)
    {
        // Each read delivers at most 4096 bytes. EndOfMessage is not checked, so a subscribe
        // command must fit in one read to be parsed whole.
        var buffer = new byte[1024 * 4];

        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(buffer: new ArraySegment<byte>(buffer), cancellationToken: CancellationToken.None);
            }
            catch (WebSocketException) when (socket.State == WebSocketState.Aborted)
            {
                // The client went away without a close frame: handled as its close.
                result = new WebSocketReceiveResult(0, WebSocketMessageType.Close, true);
            }
            // Only the received bytes are copied, for example 20 bytes into a 20-byte array. The
            // fresh array stays intact while the shared buffer is overwritten by the next read.
            var truncArray = new byte[result.Count];
            
            Array.Copy(buffer, truncArray, truncArray.Length);
            
            await handleMessage(result, truncArray);
        }
    }
}

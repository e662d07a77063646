/*
 * Restarts the service on a request to the exact path /api/service/restart, matched in any letter
 * case; every other request passes on.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Sakura.Middleware
{
    public class RestartMiddleware
    {
        private readonly RequestDelegate next;

        public RestartMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var path = context.Request.Path.Value.ToLowerInvariant();

            if (path == "/api/service/restart")
            {
                context.Response.StatusCode = 200;
                await context.Response.WriteAsync(string.Empty);
                // Called only after the empty 200 response has been written.
                Program.RestartService();
            }
            else
            {
                await next.Invoke(context);
            }
        }
    }
}

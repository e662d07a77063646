/*
 * Holds back API requests while the metrology state from IMetrologyService is not Ok; other paths
 * pass straight through. The state is fetched anew on every API request. The two known failure
 * states are thrown as exceptions, which ExceptionTransformMiddleware turns into 510 and 511.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Sakura.Core.Exceptions;
using Sakura.Modules.App.Enums;
using Sakura.Modules.App.Interfaces;

namespace Sakura.Middleware
{
    public class MetrologyCheckMiddleware
    {
        private readonly RequestDelegate next;

        private readonly IMetrologyService metrologyService;

        public MetrologyCheckMiddleware(RequestDelegate next, IMetrologyService metrologyService)
        {
            this.next = next;
            this.metrologyService = metrologyService;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (!context.Request.Path.Value.StartsWith("/api/"))
            {
                await next.Invoke(context);
                return;
            }

            var state = metrologyService.GetState();

            if (state == MetrologyStateEnum.Ok)
            {
                await next.Invoke(context);
                return;
            }

            if (state == MetrologyStateEnum.LibraryNotFound)
            {
                throw new MetrologyLibraryNotFoundException();
            }

            if (state == MetrologyStateEnum.LibraryIncorrectHash)
            {
                throw new MetrologyLibraryIncorrectHashException();
            }

            // Any other state ends the request here with an empty body and the default status.
            await context.Response.WriteAsync(string.Empty);
        }
    }
}

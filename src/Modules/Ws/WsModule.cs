/*
 * Picked up through IModule by AddSakuraModules. Registers the WebSocket service as a singleton so
 * all connections and handlers share one set of maps, and binds seven IHubHandler payload types to
 * ProxyWebSocketHandler.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Core.Common;
using Sakura.Core.Dto;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Operation.Dto;
using Sakura.Modules.Ws.Handlers;
using Sakura.Modules.Ws.Service;

namespace Sakura.Modules.Ws
{
    public class WsModule: IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddSingleton<WebSocketManagerService>();

            // Each interface has its own scoped registration, so within one scope every handler
            // interface resolves to a separate ProxyWebSocketHandler, and all of them share the
            // singleton service.
            builder.AddScoped<IHubHandler<EntityUpdatedDto>, ProxyWebSocketHandler>();
            builder.AddScoped<IHubHandler<AsnCreateOperationDto>, ProxyWebSocketHandler>();
            builder.AddScoped<IHubHandler<AsnCloseOperationDto>, ProxyWebSocketHandler>();
            builder.AddScoped<IHubHandler<AsnSyncOperationDto>, ProxyWebSocketHandler>();
            builder.AddScoped<IHubHandler<UnitUpdatedModelDto>, ProxyWebSocketHandler>();
            builder.AddScoped<IHubHandler<EventModel>, ProxyWebSocketHandler>();
            builder.AddScoped<IHubHandler<ModbusDiagnosticDto>, ProxyWebSocketHandler>();
        }

        /// <summary>
        /// This module has no entities, so the EF model is left unchanged.
        /// </summary>
        public void SetupContext(ModelBuilder builder)
        {
        }
    }
}

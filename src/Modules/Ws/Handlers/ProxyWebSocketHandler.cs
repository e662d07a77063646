/*
 * Forwards application events to WebSocket clients. Each Handle overload maps one payload type to
 * a fixed topic string, chooses what to send as data, and optionally adds an instance id. It
 * passes these to WebSocketManagerService.SendMessageToTopic, which builds the envelope. Nothing
 * is sent unless some client has subscribed to that exact topic string.
 */
using Sakura.Core.Common;
using Sakura.Core.Dto;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Operation.Dto;
using Sakura.Modules.Ws.Service;

namespace Sakura.Modules.Ws.Handlers
{
    public class ProxyWebSocketHandler : IHubHandler<EntityUpdatedDto>, IHubHandler<AsnCreateOperationDto>,
        IHubHandler<AsnCloseOperationDto>, IHubHandler<AsnSyncOperationDto>, IHubHandler<UnitUpdatedModelDto>, IHubHandler<EventModel>, IHubHandler<ModbusDiagnosticDto>
    {
        /// <summary>
        /// This is the singleton service, so every handler instance writes to the same topic map
        /// and socket set.
        /// </summary>
        private WebSocketManagerService webSocketManagerService;

        public ProxyWebSocketHandler(WebSocketManagerService webSocketManagerService) => this.webSocketManagerService = webSocketManagerService;

        public async Task Handle(EntityUpdatedDto payload)
        {
            // The topic string must match, character for character, the value a client sends in
            // its subscribe message. The entity id travels in the envelope's instance field.
            await this.webSocketManagerService.SendMessageToTopic("eu", payload.Payload, payload.Entity.Id);
        }

        public async Task Handle(AsnCreateOperationDto payload)
        {
            await this.webSocketManagerService.SendMessageToTopic("acf", payload.Payload, payload.Asn.Id);
        }

        public async Task Handle(AsnCloseOperationDto payload)
        {
            await this.webSocketManagerService.SendMessageToTopic("aef", payload.Operation, payload.Asn.Id);
        }

        public async Task Handle(AsnSyncOperationDto payload)
        {
            // An anonymous object combines two values under one topic. With camelCase
            // serialization the client receives data.operation and data.lastOperationNumber.
            await this.webSocketManagerService.SendMessageToTopic("asf", new
            {
                operation = payload.Operation,
                lastOperationNumber = payload.LastOperationNumber,
            }, payload.Asn.Id);
        }

        public async Task Handle(UnitUpdatedModelDto payload)
        {
            await this.webSocketManagerService.SendMessageToTopic("uu", payload.Payload, payload.Unit.Id);
        }

        public async Task Handle(EventModel payload)
        {
            // Events have no owning instance, so the envelope carries "instance": null, and only
            // the Action part of the model is sent.
            await this.webSocketManagerService.SendMessageToTopic("e", payload.Action, null);
        }

        public async Task Handle(ModbusDiagnosticDto payload)
        {
            // The whole diagnostic DTO is the data, serialized with the service's camelCase and
            // string-enum settings.
            await this.webSocketManagerService.SendMessageToTopic("md", payload, null);
        }
    }
}

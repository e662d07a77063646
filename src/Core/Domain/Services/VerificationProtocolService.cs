/*
 * Runs the life of a verification protocol for one ASN. This covers creating it under the open
 * witness shift, editing its header fields, closing its document, and adding or removing operation
 * verification records. Every change after creation passes DocumentAccessCheck, so only the
 * witness shift that owns the document can change it, and only while the document is open. Binding
 * and unbinding of records are handed to the operation verification service. Create, Update and
 * Close each log an event carrying the protocol's document.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sakura.Core.Common;
using Sakura.Core.Exceptions;
using Sakura.Core.Domain.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Document.Models;
using Microsoft.Extensions.Primitives;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Operation.Models;
using Sakura.Modules.Shift.Managers;

namespace Sakura.Core.Domain.Services
{
    /// <summary>
    /// Сервис управения документами
    /// </summary>
    public class VerificationProtocolService : IVerificationProtocolService
    {
        private readonly ShiftManager _shiftManager;
        private IOperationVerificationService operationVerificationService;
        private IVerificationProtocolRepository verificationProtocolRepository;
        private IDocumentRepository documentRepository;
        private IAsnRepository asnRepository;
        private IEventService eventService;
        /// <summary>
        /// Read only in Create, to pick the document type of a new protocol.
        /// </summary>
        private IWritableOptions<AppSettings> options;

        public VerificationProtocolService(ShiftManager shiftManager, IOperationVerificationService operationVerificationService, IVerificationProtocolRepository verificationProtocolRepository, IDocumentRepository documentRepository, IAsnRepository asnRepository, IEventService eventService, IWritableOptions<AppSettings> options)
        {
            _shiftManager = shiftManager;
            this.operationVerificationService = operationVerificationService;
            this.verificationProtocolRepository = verificationProtocolRepository;
            this.documentRepository = documentRepository;
            this.asnRepository = asnRepository;
            this.eventService = eventService;
            this.options = options;
        }

        /// <summary>
        /// Создать протокол поверки
        /// </summary>
        /// <param name="asnId">Идентификатор АСН</param>
        public async Task<VerificationProtocolModel> Create(int asnId)
        {
            if (!_shiftManager.IsWitnessShiftOpen)
                throw new WitnessShiftNotOpenException();

            var asn = await asnRepository.GetAsync(asnId);

            if (asn == null)
                throw new ObjectNotFoundException();

            // A protocol can only be opened for an ASN whose state is Verification; any other
            // state throws.
            if (asn.State != AsnState.Verification)
                throw new AsnUnderVerificationException();

            var protocol = await verificationProtocolRepository.GetForAsn(asnId);

            // A repeat call while a protocol is open returns the existing one, even if another
            // witness shift created it, and logs no event.
            if (protocol != null)
                return protocol;

            // The document is tied to the current witness shift. DocumentAccessCheck later allows
            // changes only from that same shift. Its type is the first configured document type.
            protocol = new()
            {
                Document = new()
                {
                    DocumentTypeId = options.Value.FillingSettings.DocumentTypeIds?.FirstOrDefault() ?? 0,
                    Number = "?",
                    CreatedAt = DateTimeOffset.Now,
                    ShiftId = _shiftManager.WitnessShift.Id
                },
                AsnId = asnId
            };

            // Saves the protocol together with its new document before the event is logged with
            // that document.
            protocol = await verificationProtocolRepository.CreateAsync(protocol);

            eventService.Add(EventAction.AddVP, protocol.Document);
           
            // Reloads through GetAsQueryable so the returned protocol carries its ASN, its shift
            // and user, and its operations.
            return await verificationProtocolRepository.GetAsync(protocol.Id);
        }

        /// <summary>
        /// Обновить документ
        /// </summary>
        /// <param name="id"></param>
        /// <param name="document"></param>
        public async Task<VerificationProtocolModel> Update(int id, VerificationProtocolModel document)
        {
            // Throws unless the witness shift that owns the document is open and the document is
            // not closed.
            var protocol = await DocumentAccessCheck(id);

            // Only these seven header fields are copied from the input; its document, ASN and
            // operations are ignored.
            protocol.CalibrationPoint = document.CalibrationPoint;
            protocol.ControlEquipment = document.ControlEquipment;
            protocol.AmbientTemperature = document.AmbientTemperature;
            protocol.RelativeHumidity = document.RelativeHumidity;
            protocol.ResultOfExternalExamination = document.ResultOfExternalExamination;
            protocol.ResultOfTest = document.ResultOfTest;
            protocol.ResultOfSoftwareCheck = document.ResultOfSoftwareCheck;

            protocol = await verificationProtocolRepository.UpdateAsync(protocol);

            eventService.Add(EventAction.UpdateVP, protocol.Document);

            return protocol;
        }

        /// <summary>
        /// Закрыть документ
        /// </summary>
        /// <param name="id"></param>
        public async Task<VerificationProtocolModel> Close(int id)
        {
            // Once ClosedAt is set, DocumentAccessCheck rejects every further change and GetForAsn
            // stops returning the protocol. New operation records then no longer bind to it, and
            // Create for the same ASN opens a fresh protocol.
            var document = await DocumentAccessCheck(id);

            document.Document.ClosedAt = DateTimeOffset.Now;

            // Only the document row is saved, through the document repository; the protocol itself
            // is not updated.
            await documentRepository.UpdateAsync(document.Document);

            eventService.Add(EventAction.CloseVP, document.Document);

            return document;
        }

        /// <summary>
        /// Добавить операцию
        /// </summary>
        /// <param name="id"></param>
        /// <param name="idOperation"></param>
        public async Task<VerificationProtocolModel> AppendOperation(int id, int idOperation)
        {
            var protocol = await DocumentAccessCheck(id);

            // The binding rules (record unbound, same ASN) live in the operation service. The
            // protocol returned is the one loaded by the access check.
            await operationVerificationService.BindToDocument(idOperation, protocol);

            return protocol;
        }

        /// <summary>
        /// Удалить операцию
        /// </summary>
        /// <param name="id"></param>
        /// <param name="idOperation"></param>
        public async Task<VerificationProtocolModel> RemoveOperation(int id, int idOperation)
        {
            var protocol = await DocumentAccessCheck(id);

            await operationVerificationService.UnbindFromDocument(idOperation, protocol);

            return protocol;
        }

        private async Task<VerificationProtocolModel> DocumentAccessCheck(int id)
        {
            if (!_shiftManager.IsWitnessShiftOpen)
                throw new WitnessShiftNotOpenException();

            var document = await verificationProtocolRepository.GetAsync(id);

            if (document == null)
                throw new ObjectNotFoundException();

            // A document belonging to another shift, or one already closed, throws
            // InvalidOperationException rather than the not-found exception.
            if (_shiftManager.WitnessShift.Id != document.Document.ShiftId || document.Document.ClosedAt != null)
                throw new InvalidOperationException();

            return document;
        }
    }
}

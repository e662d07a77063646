/*
 * Keeps the verification records of filling operations. It creates them under open operator and
 * witness shifts, computes their temperature-corrected volume figures, and attaches them to or
 * detaches them from a verification protocol. Protocol lookups go to the protocol repository,
 * record storage goes to the operation verification repository, and shift state comes from the
 * shared ShiftManager. A new record joins its ASN's open protocol at once if one exists. Otherwise
 * it stays unbound until BindToDocument is called.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sakura.Core.Exceptions;
using Sakura.Core.Domain.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Shift.Managers;

namespace Sakura.Core.Domain.Services
{
    /// <summary>
    /// Сервис управления операциями поверки
    /// </summary>
    public class OperationVerificationService : IOperationVerificationService
    {
        private ShiftManager _shiftManager;
        private IVerificationProtocolRepository verificationProtocolRepository;
        private IOperationVerificationRepository operationVerificationRepository;

        /// <summary>
        /// Per-device coefficients used in the correction factor. MaterialMeasuringDevice is the
        /// index, so a value outside 0 to 3 throws IndexOutOfRangeException.
        /// </summary>
        private double[] MaterialCorrection = new double[] { 3.600648116659499e-05, 6.402048655571591e-05, 5.2013523516114545e-05, 7.202592933457375e-05 };

        public OperationVerificationService(ShiftManager shiftManager, IVerificationProtocolRepository verificationProtocolRepository, IOperationVerificationRepository operationVerificationRepository)
        {
            _shiftManager = shiftManager;
            this.verificationProtocolRepository = verificationProtocolRepository;
            this.operationVerificationRepository = operationVerificationRepository;
        }

        /// <summary>
        /// Создать акт взвешивания
        /// </summary>
        /// <param name="filling">Модель операции</param>
        public async Task<OperationVerificationModel> Create(Modules.Operation.Models.OperationModel filling)
        {
            if (!_shiftManager.IsOperatorShiftOpen)
                throw new OperatorShiftNotOpenException();

            if (!_shiftManager.IsWitnessShiftOpen)
                throw new WitnessShiftNotOpenException();

            // Null when the ASN has no protocol with an open document; DocumentId then stays null
            // and the record is unbound.
            var protocol = await verificationProtocolRepository.GetForAsn(filling.AsnId);

            var operation = await operationVerificationRepository.CreateAsync(new()
            {
                AsnId = filling.AsnId,
                CreatedAt = DateTime.Now,
                Operation = filling,
                OperatorShiftId = _shiftManager.OperatorShift.Id,
                WitnessShiftId = _shiftManager.WitnessShift.Id,
                DocumentId = protocol?.Id
            });

            // Re-reads the stored record by its new id instead of returning the entity that
            // CreateAsync gave back.
            return await operationVerificationRepository.GetAsync(operation.Id);
        }

        /// <summary>
        /// Обновить акт взвешивания
        /// </summary>
        /// <param name="operation">Модель операции</param>
        public async Task<OperationVerificationModel> Update(Modules.Operation.Models.OperationModel operation)
        {
            // Changes nothing: it loads the stored record whose id equals the operation's id.
            return await operationVerificationRepository.GetAsync(operation.Id);
        }

        /// <summary>
        /// Обновить акт взвешивания
        /// </summary>
        /// <param name="operation">Модель операции</param>
        public async Task<OperationVerificationModel> Update(int id, OperationVerificationModel operation)
        {
            var op = await operationVerificationRepository.GetAsync(id);

            if (op == null)
                throw new ObjectNotFoundException();

            op.LiquidTemperature = operation.LiquidTemperature;
            // At 20 degrees the factor is exactly 1. Above 20 it drops below 1 and below 20 it
            // rises above 1, since every coefficient is positive.
            op.CorrectFactorValue = 1 / (1 + (operation.LiquidTemperature - 20) * MaterialCorrection[operation.MaterialMeasuringDevice]);
            op.MeasurementStickV20 = operation.MeasurementStickV20;
            op.DoseVolumeAtLiquidTemperature = operation.MeasurementStickV20 / op.CorrectFactorValue;
            // Percent deviation of the volume in the passed model from the corrected dose: a
            // volume of 1005 against a dose of 1000 gives 0.5.
            op.RelationErrorVolume = 100.0 * (operation.Operation.Volume.Value - op.DoseVolumeAtLiquidTemperature) / op.DoseVolumeAtLiquidTemperature;

            return await operationVerificationRepository.UpdateAsync(op);
        }

        public async Task<OperationVerificationModel> BindToDocument(int id, VerificationProtocolModel protocol)
        {
            var op = await operationVerificationRepository.GetAsync(id);

            if (op == null)
                throw new ObjectNotFoundException();

            if (!_shiftManager.IsWitnessShiftOpen)
                throw new WitnessShiftNotOpenException();

            // Rejects a record already bound to any protocol, or one whose operation belongs to a
            // different ASN than the protocol. To move a record, unbind it first.
            if (op.DocumentId.HasValue || protocol.AsnId != op.Operation.AsnId)
                throw new ArgumentException();

            op.DocumentId = protocol.Id;

            return await operationVerificationRepository.UpdateAsync(op);
        }

        public async Task<OperationVerificationModel> UnbindFromDocument(int id, VerificationProtocolModel protocol)
        {
            var op = await operationVerificationRepository.GetAsync(id);

            if (op == null)
                throw new ObjectNotFoundException();

            if (!_shiftManager.IsWitnessShiftOpen)
                throw new WitnessShiftNotOpenException();

            // Only the protocol a record is bound to can release it. An unbound record has a null
            // DocumentId, which never equals an id, so it is rejected too.
            if (op.DocumentId != protocol.Id)
                throw new ArgumentException();

            op.DocumentId = null;

            return await operationVerificationRepository.UpdateAsync(op);
        }
    }
}

/*
 * Creates and records the main filling operations of an ASN. CreateOperation hands a new filling
 * task to the task service. SaveOperation stores one completed filling reported by the device, and
 * SyncByIntegration inserts a batch of fillings received from an integration. Both saving paths
 * move the ASN's last external operation number forward through the ASN service. A single saved
 * filling is also linked to an additive operation when one with the reported number already
 * exists.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.Models;
using Sakura.Core.Domain.Services;
using Sakura.Core.Exceptions;
using Sakura.Core.Unit;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Services;

public class OperationService : IOperationService
{
    private readonly ITaskOutService taskOutService;
    private readonly Core.Domain.Services.IOperationVerificationService operationVerificationService;
    private readonly Modules.Entity.Interfaces.IAsnService asnService;
    private readonly IOperationRepository _operationRepository;
    private readonly IAsnRepository asnRepository;
    private readonly IAdditiveOperationRepository _additiveOperationRepository;

    public OperationService(ITaskOutService taskOutService,
        IOperationVerificationService operationVerificationService, IAsnService asnService,
        IOperationRepository operationRepository, IAsnRepository asnRepository, IAdditiveOperationRepository additiveOperationRepository)
    {
        this.operationVerificationService = operationVerificationService;
        this.taskOutService = taskOutService;
        this.asnService = asnService;
        _operationRepository = operationRepository;
        this.asnRepository = asnRepository;
        _additiveOperationRepository = additiveOperationRepository;
    }

    /// <summary>
    /// Only checks that the ASN exists, throwing ObjectNotFoundException otherwise, and returns the
    /// task that the task service creates for it.
    /// </summary>
    public async Task<TaskModel> CreateOperation(int asnId, AsnFillingTask asnFillingTask)
    {
        var asn = await asnRepository.GetAsync(asnId);
        if (asn == null)
        {
            throw new ObjectNotFoundException();
        }

        return await taskOutService.CreateTask(asn, asnFillingTask);
    }

    /// <summary>
    /// Records a completed filling reported by an ASN. The last external operation number is
    /// advanced before linking, so it is recorded even when no additive operation matches. A
    /// filling of an ASN in verification also gets its verification record.
    /// </summary>
    public async Task<OperationModel> SaveOperation(int asnId, BaseFillingModel baseFilling)
    {
        var asn = await asnRepository.GetAsync(asnId);
        if (asn == null)
        {
            throw new ObjectNotFoundException();
        }

        // The record is inserted first so that it has an Id before it is linked or passed to
        // verification.
        var operation = await CreateOperationInfo(asnId, baseFilling);
        await asnService.UpdateLastExternalNumberOperation(asnId, baseFilling.NumberOperation);
        
        await TryLinkWithAdditiveOperation(operation);

        if (asn.State == AsnState.Verification)
        {
            await operationVerificationService.Create(operation);
        }

        return operation;
    }

    /// <summary>
    /// Unlike SaveOperation, this inserts all records in one bulk call and does no additive linking
    /// or verification.
    /// </summary>
    public async Task SyncByIntegration(int asnId, List<FullOperationModel> data)
    {
        var asn = await asnRepository.GetAsync(asnId);
        if (asn == null)
        {
            throw new ObjectNotFoundException();
        }
    
        // The integration data carries only one density and one temperature, which fill the mean
        // fields; the last readings are left null.
        List<OperationModel> operations = data.Select(u => new OperationModel()
        {
            AsnId = asnId,
            StartTime = u.StartTime,
            EndTime = u.EndTime,
            Dose = u.Dose,
            Volume = u.Volume,
            Mass = u.Mass,
            Density = u.Density,
            LastDensity = null,
            Temperature = u.Temperature,
            LastTemperature = null,
            StartVolumeCounter = u.StartVolumeCounter,
            EndVolumeCounter = u.EndVolumeCounter,
            StartMassCounter = u.StartMassCounter,
            EndMassCounter = u.EndMassCounter,
            Type = u.Type,
            Algorithm = u.Algorithm,
            SourceControl = u.SourceControl,
            ExternalNumberOfTzk = u.ExternalNumberOfTzk,
            ExternalNumber = u.ExternalNumber,
            ExternalAdditiveNumber = u.ExternalAdditiveNumber,
            Checksum = u.Checksum,
        }).ToList();
        
        // The numbers are nullable, so null entries are ignored: external numbers 5, null and 9
        // give 9. If every number is null or the list is empty, the result is null, and 0 is then
        // passed as the last number.
        var maxExternalNumberOperation = operations.Max(u => u.ExternalNumber);
        
        await _operationRepository.CreateBulkAsync(operations);
        await asnService.UpdateLastExternalNumberOperation(asnId, (uint)maxExternalNumberOperation.GetValueOrDefault());
    }

    private async Task TryLinkWithAdditiveOperation(OperationModel operation)
    {
        // Zero is treated like a missing number, so neither starts a lookup.
        if (operation.ExternalAdditiveNumber is null or 0)
        {
            return;
        }

        // Takes the first additive operation of the same ASN with that number. The AsnId check
        // goes through the additive ASN, because an additive operation refers to its additive ASN
        // rather than directly to the ASN.
        var additiveOperation = await _additiveOperationRepository.GetAsMinimalQueryable()
            .Where(u => u.NumberOfOperation == operation.ExternalAdditiveNumber)
            .Where(u => u.AdditiveAsn.AsnId == operation.AsnId)
            .FirstOrDefaultAsync();

        if (additiveOperation == null)
        {
            return;
        }

        operation.AdditiveOperationId = additiveOperation.Id;

        await _operationRepository.UpdateAsync(operation);
    }

    private async Task<OperationModel> CreateOperationInfo(int asnId, BaseFillingModel operation)
    {
        // Field names differ between the two models. The filling's mean density and mean
        // temperature go to Density and Temperature, its plain Density and Temperature go to the
        // Last fields, and NumberOperation becomes ExternalNumber.
        var operationModel = new OperationModel()
        {
            AsnId = asnId,
            StartTime = operation.StartTime,
            EndTime = operation.EndTime,
            Dose = operation.Dose,
            Volume = operation.Volume,
            Mass = operation.Mass,
            Density = operation.MeanDensity,
            LastDensity = operation.Density,
            Temperature = operation.MeanTemperature,
            LastTemperature = operation.Temperature,
            StartVolumeCounter = operation.StartVolumeCounter,
            EndVolumeCounter = operation.EndVolumeCounter,
            StartMassCounter = operation.StartMassCounter,
            EndMassCounter = operation.EndMassCounter,
            Type = operation.Type,
            Algorithm = operation.Algorithm,
            SourceControl = operation.Source,
            ExternalNumberOfTzk = operation.NumberOfTZK,
            ExternalNumber = operation.NumberOperation,
            ExternalAdditiveNumber = operation.AdditiveOperation,
            Checksum = operation.CheckSum,
        };

        return await _operationRepository.CreateAsync(operationModel);
    }
}

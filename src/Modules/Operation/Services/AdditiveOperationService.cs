/*
 * Stores a finished additive filling and links it to the matching main filling. SaveOperation
 * checks that the additive ASN exists and inserts the record. It then searches the main operations
 * of the same ASN for one whose additive number equals the new record's operation number, and if
 * it finds one, points it at the new record. OperationService does the same lookup in the opposite
 * direction when a main filling arrives, so the link is made by whichever of the two records is
 * saved second.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Core.Exceptions;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Services;

public class AdditiveOperationService : IAdditiveOperationService
{
    private readonly IAdditiveAsnRepository _additiveAsnRepository;
    private readonly IAdditiveOperationRepository _additiveOperationRepository;
    private readonly IOperationRepository _operationRepository;

    public AdditiveOperationService(IAdditiveAsnRepository additiveAsnRepository,
        IAdditiveOperationRepository additiveOperationRepository, IOperationRepository operationRepository)
    {
        _additiveAsnRepository = additiveAsnRepository;
        _additiveOperationRepository = additiveOperationRepository;
        _operationRepository = operationRepository;
    }

    /// <summary>
    /// Throws ObjectNotFoundException for an unknown additive ASN before anything is written. The
    /// record is created before linking because the link needs its generated Id.
    /// </summary>
    public async Task<AdditiveOperationModel> SaveOperation(int entityId, AdditiveOperationInfoModel operation)
    {
        var entity = await _additiveAsnRepository.GetAsync(entityId);
        if (entity == null)
        {
            throw new ObjectNotFoundException();
        }

        var result = await CreateOperation(entityId, operation);

        await TryLinkWithOperationTzk(entity, result);

        return result;
    }


    /// <summary>
    /// Matches on two keys. For example, additive operation number 17 on an additive ASN whose
    /// AsnId is 3 links to the first operation of ASN 3 whose ExternalAdditiveNumber is 17. When
    /// nothing matches, nothing is changed.
    /// </summary>
    private async Task TryLinkWithOperationTzk(AdditiveAsnModel entity, AdditiveOperationModel additiveOperation)
    {
        var operation = await _operationRepository.GetAsMinimalQueryable()
            .Where(u => u.ExternalAdditiveNumber == additiveOperation.NumberOfOperation)
            .Where(u => u.AsnId == entity.AsnId)
            .FirstOrDefaultAsync();
        
        if (operation == null)
        {
            return;
        }

        operation.AdditiveOperationId = additiveOperation.Id;
        await _operationRepository.UpdateAsync(operation);
    }
    

    private async Task<AdditiveOperationModel> CreateOperation(int entityId, AdditiveOperationInfoModel operation)
    {
        // Mode is stored as its string form.
        var operationModel = new AdditiveOperationModel
        {
            AdditiveAsnId = entityId,
            Mode = operation.Mode.ToString(),
            StartTime = operation.TimeStart,
            EndTime = operation.TimeFinish,
            Dose = operation.Dose,
            Volume = operation.Volume,
            Mass = operation.Mass,
            MeanDensity = operation.MeanDensity,
            LastDensity = operation.LastDensity,
            MeanTemperature = operation.MeanTemperature,
            LastTemperature = operation.LastTemperature,
            StartVolumeCounter = operation.StartSumVolume,
            StartMassCounter = operation.StartSumMass,
            EndVolumeCounter = operation.EndSumVolume,
            EndMassCounter = operation.EndSumMass,
            NumberOfOperation = operation.NumberOfOperation,
            NumberOfUnit = operation.UnitNumber,
            NumberOfDispenser = operation.NumberOfDispenser,
            Checksum = operation.CheckSum,
        };

        return await _additiveOperationRepository.CreateAsync(operationModel);
    }
}

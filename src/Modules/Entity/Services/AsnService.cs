/*
 * Creates and changes AsnModel records. Each mutating method loads or builds the record, edits a
 * few fields, saves through asnRepository and then records an event through eventService with the
 * saved record. Creation is refused while unitControlService reports the unit as controlled. State
 * changes need the current user to hold the operator or witness shift. They are also refused
 * during filling and checked against the Repair and Verification rules. UpdateRepairStateAsync
 * runs on top of UpdateStateAsync, then saves a second time to set the repair reason.
 */
using Microsoft.Extensions.Logging;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Glossary.FuelType.Interfaces;
using Sakura.Modules.Glossary.FuelType.Models;
using Sakura.Modules.Glossary.Unit.Interfaces;
using Sakura.Modules.Glossary.Unit.Models;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Managers;

namespace Sakura.Modules.Entity.Services;

public class AsnService : IAsnService
{
    private UserManagerService userManagerService;
    private ShiftManager _shiftManager;
    private IAsnRepository asnRepository;
    private IFuelTypeRepository fuelTypeRepository;
    private IUnitRepository unitRepository;
    private IUnitControlService unitControlService;
    private IWitnessShiftService witnessShiftService;
    private IEventService eventService;

    private ILogger<AsnService> logger;

    public AsnService(
        UserManagerService userManagerService,
        ShiftManager shiftManager,
        IAsnRepository asnRepository,
        IFuelTypeRepository fuelTypeRepository,
        IUnitRepository unitRepository,
        IUnitControlService unitControlService,
        IWitnessShiftService witnessShiftService,
        IEventService eventService,
        ILogger<AsnService> logger
    )
    {
        this.userManagerService = userManagerService;
        this._shiftManager = shiftManager;
        this.asnRepository = asnRepository;
        this.fuelTypeRepository = fuelTypeRepository;
        this.unitRepository = unitRepository;
        this.unitControlService = unitControlService;
        this.witnessShiftService = witnessShiftService;
        this.eventService = eventService;
        this.logger = logger;
    }

    /// <summary>
    /// Checks that data and Name are present, that the unit exists and that the unit has no live
    /// control. It then builds a fresh model instead of saving data directly, so fields not copied
    /// (such as Id, Updated, Deleted and FuelTypeId) are dropped.
    /// </summary>
    public async Task<AsnModel> CreateAsync(int unitId, AsnModel data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException(nameof(data.Name));
        }

        UnitModel unit = await unitRepository.GetAsync(unitId);
        if (unit == null)
        {
            throw new ObjectNotFoundException();
        }

        if (unitControlService.GetUnit(unitId) != null)
        {
            throw new UnitNotStoppedException();
        }

        // Type is always Tzk, and a null Meta or Config becomes "{}". State,
        // DateOfLastVerification, LastExternalNumberOperation and Synchronized are taken from data
        // only when ExternalId is set. For example, data with ExternalId null and State Repair
        // gets State 0, and a null Algorithm becomes the ByVolumeDose name.
        AsnModel item = new()
        {
            ExternalId = data.ExternalId,
            IntegrationId = data.IntegrationId,

            UnitId = unitId,

            Name = data.Name,
            Type = EntityType.Tzk,
            Setting = data.Setting,
            Meta = data.Meta ?? "{}",
            Config = data.Config ?? "{}",

            InstallationName = data.InstallationName,
            SerialNumber = data.SerialNumber,
            TechNumber = data.TechNumber,

            Offset = data.Offset,

            State = data.ExternalId is null ? 0 : data.State,
            DateOfLastVerification = data.ExternalId == null ? null : data.DateOfLastVerification,
            Algorithm = data.Algorithm ?? FillingAlgorithm.ByVolumeDose.ToString(),

            ReasonTransferToRepair = data.ReasonTransferToRepair,

            LastExternalNumberOperation = data.ExternalId is null ? 0 : data.LastExternalNumberOperation,

            Created = DateTimeOffset.Now,
            Synchronized = data.ExternalId == null ? null : data.Synchronized
        };

        // The event is recorded after the save, so it gets the Id of the record the repository
        // returned.
        item = await asnRepository.CreateAsync(item);
        await eventService.AddAsync(EventAction.AddAsn, item.Id, item);
        return item;
    }

    /// <summary>
    /// Copies only Name, Setting (and Setting only when it is non-null), Config, InstallationName,
    /// TechNumber and Offset onto the stored record. Config is overwritten even when data.Config is
    /// null. SerialNumber, State, Algorithm and FuelType are left unchanged.
    /// </summary>
    public async Task<AsnModel> UpdateAsync(int id, AsnModel data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException(nameof(data.Name));
        }

        AsnModel item = await asnRepository.GetAsync(id);
        if (item == null)
        {
            throw new ObjectNotFoundException();
        }

        item.Name = data.Name;
        if (data.Setting is not null)
        {
            item.Setting = data.Setting;
        }
        item.Config = data.Config;

        item.InstallationName = data.InstallationName;
        item.TechNumber = data.TechNumber;

        item.Offset = data.Offset;

        item.Updated = DateTimeOffset.Now;
        // Uses the stored record's ExternalId, not data's, so a record without ExternalId always
        // has Synchronized cleared.
        item.Synchronized = item.ExternalId == null ? null : data.Synchronized;
        item = await asnRepository.UpdateAsync(item);
        await eventService.AddAsync(EventAction.UpdateAsn, item.Id, item);

        return item;
    }

    /// <summary>
    /// Access rule: a current user must exist, and its Id must equal the UserId of the operator
    /// shift or the witness shift. A missing shift gives null, which never matches. For example,
    /// user 5 with no operator shift and a witness shift of user 5 is allowed.
    /// </summary>
    public async Task<AsnModel> UpdateStateAsync(int id, AsnState asnState)
    {
        if (userManagerService.Current is null
            || (_shiftManager.OperatorShift?.UserId != userManagerService.Current.Id
                && _shiftManager.WitnessShift?.UserId != userManagerService.Current.Id))
        {
            logger.LogError("АСН [{0}] измнеить статус на [{1}] может оператора или поверитель", id, asnState);
            throw new AccessDeniedException();
        }
        
        AsnModel asn = await asnRepository.GetAsync(id);
        if (asn == null)
        {
            logger.LogError("АСН [{0}] не найден", id);
            throw new ObjectNotFoundException();
        }

        // A null control means the Asn is not live, and the filling check is skipped. Otherwise
        // the change waits until IsNotFilling is true.
        var asnControl = unitControlService.GetAsnControl(id);

        if (asnControl is not null)
        {
            if (!asnControl.IsNotFilling())
            {
                logger.LogError("АСН [{0}] дождитесь окончания налива", id);
                throw new AsnInFillingException();
            }
        }

        // Transition rules: Repair cannot follow Verification, and Verification cannot follow
        // Repair. Work from Verification needs every verification document for this Asn to be
        // closed. Any other pair of states passes with no check, for example Repair to Work.
        if (asnState == AsnState.Repair)
        {
            if (asn.State == AsnState.Verification)
            {
                logger.LogError("АСН [{0}] для перевода в ремонт необходимо завершить поверку", id);
                throw new AsnUnderVerificationException();
            }
        }
        else if (asnState == AsnState.Verification)
        {
            if (asn.State == AsnState.Repair)
            {
                logger.LogError("АСН [{0}] для перевода в поверку необходимо завершить ремонт", id);
                throw new AsnUnderRepairException();
            }
        }
        else if (asnState == AsnState.Work)
        {
            if (asn.State == AsnState.Verification)
            {
                // When the witness payload is null, both the open-document check and the
                // DateOfLastVerification stamp are skipped, yet the state still changes to Work.
                var data = await witnessShiftService.GetPayload();
                if (data is not null)
                {
                    // Counts documents of this Asn whose Document.ClosedAt has no value. A single
                    // open document blocks the change.
                    int CountOfNotClosedDocuments = data.Documents.Where(u => !u.Document.ClosedAt.HasValue && u.AsnId == id).Count();
                    if (CountOfNotClosedDocuments > 0)
                    {
                        logger.LogError("АСН [{0}] необходимо закрыть все протоколы поверки", id);
                        throw new ExistLinkedDataException();
                    }
                    
                    asn.DateOfLastVerification = DateTimeOffset.Now;
                }
            }
        }

        // Every check above throws before State is assigned or anything is saved. The only earlier
        // change is the verification date, which is set once its check has passed.
        asn.State = asnState;
        asn.Updated = DateTimeOffset.Now;
        asn = await asnRepository.UpdateAsync(asn);
        await eventService.AddAsync(EventAction.UpdateAsnState, asn.Id, asn);
        return asn;
    }

    /// <summary>
    /// True maps to Repair and false to Work. All checks, the first save and the UpdateAsnState
    /// event come from UpdateStateAsync. A second save then stores the reason, so entering repair
    /// writes twice and records two events.
    /// </summary>
    public async Task<AsnModel> UpdateRepairStateAsync(int id, string message, bool stateToRepair)
    {
        AsnState newState = stateToRepair ? AsnState.Repair : AsnState.Work;
        
        AsnModel asn = await UpdateStateAsync(id, newState);   
        
        // The reason is kept only in Repair. A move to Work clears it, whatever message was
        // passed.
        asn.ReasonTransferToRepair = newState == AsnState.Repair? message : null;
        asn.Updated = DateTimeOffset.Now;
        asn = await asnRepository.UpdateAsync(asn);
        
        if (newState == AsnState.Repair)
        {
            // The payload pairs the saved Asn with the raw message, and it is recorded only on
            // entering repair.
            await eventService.AddAsync(EventAction.UpdateReasonTransferToRepair, asn.Id, new { asn, message });
        }

        return asn;
    }

    /// <summary>
    /// Both the Asn and the fuel type must exist, or ObjectNotFoundException is thrown. Both the id
    /// and the navigation are set, so the returned object already carries FuelType. Updated is not
    /// stamped here.
    /// </summary>
    public async Task<AsnModel> UpdateFuelTypeAsync(int id, int idFuelType)
    {
        AsnModel asn = await asnRepository.GetAsync(id);
        if (asn == null)
        {
            throw new ObjectNotFoundException(nameof(asn));
        }

        FuelTypeModel fuelType = await fuelTypeRepository.GetAsync(idFuelType);
        if (fuelType == null)
        {
            throw new ObjectNotFoundException(nameof(fuelType));
        }

        asn.FuelTypeId = idFuelType;
        asn.FuelType = fuelType;
        asn = await asnRepository.UpdateAsync(asn);

        await eventService.AddAsync(EventAction.UpdateAsnFuelType, asn.Id, asn);
        return asn;
    }

    /// <summary>
    /// Stores the algorithm string exactly as given, including null. The ByVolumeDose default from
    /// CreateAsync is not applied here.
    /// </summary>
    public async Task<AsnModel> UpdateFillingAlgorithm(int id, string algorithm)
    {
        AsnModel asn = await asnRepository.GetAsync(id);
        if (asn == null)
        {
            throw new ObjectNotFoundException(nameof(asn));
        }

        asn.Algorithm = algorithm;
        asn.Updated = DateTimeOffset.Now;
        asn = await asnRepository.UpdateAsync(asn);
        await eventService.AddAsync(EventAction.UpdateAsnFillingAlgorithm, asn.Id, asn);
        return asn;
    }

    /// <summary>
    /// Overwrites the stored number with any value, lower or higher than the current one. Updated
    /// is not stamped.
    /// </summary>
    public async Task<AsnModel> UpdateLastExternalNumberOperation(int id, uint number)
    {
        AsnModel asn = await asnRepository.GetAsync(id);
        if (asn == null)
        {
            throw new ObjectNotFoundException();
        }

        asn.LastExternalNumberOperation = number;
        asn = await asnRepository.UpdateAsync(asn);
        await eventService.AddAsync(EventAction.UpdateAsnLastExternalOperationNumber, asn.Id, asn);
        return asn;
    }
}

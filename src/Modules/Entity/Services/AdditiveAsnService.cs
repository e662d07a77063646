/*
 * Creates additive ASN records bound to a unit. CreateAsync checks the input, then uses the unit
 * repository to check that the unit exists. It copies the allowed fields into a fresh model,
 * stores it through the additive ASN repository, and then logs an AddEntity event through the
 * event service. Input fields that are not copied, such as an Id, are ignored.
 */
using System;
using System.Threading.Tasks;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.Unit.Interfaces;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.Entity.Services;

public class AdditiveAsnService : IAdditiveAsnService
{
    private readonly IAdditiveAsnRepository _additiveAsnRepository;
    private readonly IUnitRepository _unitRepository;
    private readonly IEventService _eventService;

    public AdditiveAsnService(IAdditiveAsnRepository additiveAsnRepository, IUnitRepository unitRepository, IEventService eventService)
    {
        _additiveAsnRepository = additiveAsnRepository;
        _unitRepository = unitRepository;
        _eventService = eventService;
    }
    
    
    /// <inheritdoc />
    public async Task<AdditiveAsnModel> CreateAsync(int unitId, AdditiveAsnModel data)
    {
        if (data == null)
        {
            throw new ArgumentNullException("data");
        }

        // A null or empty Name fails before any repository call, and the exception carries "Name"
        // as its message.
        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException("Name");
        }

        var unit = await _unitRepository.GetAsync(unitId);
        if (unit == null)
        {
            throw new ObjectNotFoundException();
        }
        
        // Config becomes "{}" when null. Synchronized is kept only for records that have an
        // ExternalId and is otherwise forced to null.
        AdditiveAsnModel model = new AdditiveAsnModel()
        {
            ExternalId = data.ExternalId,
            IntegrationId = data.IntegrationId,
            UnitId = unitId,
            AsnId = data.AsnId,
            Mode = data.Mode,
            Name = data.Name,
            Type = data.Type,
            Setting = data.Setting,
            Meta = data.Meta,
            Config = data.Config ?? "{}",
             Created = DateTimeOffset.Now,
             Synchronized = data.ExternalId == null ? null : data.Synchronized,
            
        };    
        

        var newModel = await _additiveAsnRepository.CreateAsync(model);
        // The event is added only after the create returns, so it carries the Id the repository
        // assigned.
        await _eventService.AddAsync(EventAction.AddEntity, newModel.Id, newModel);
        return newModel;
    }

}

/*
 * Creates, updates, starts or stops, and soft-deletes units, storing each change through
 * IUnitRepository and then recording an event for it. A unit counts as running while
 * IUnitControlService returns a controller for it. Update and delete refuse a running unit, and
 * only UpdateStateAsync adds or removes that controller. New units always start DEACTIVE, so a
 * unit runs only after UpdateStateAsync(id, ACTIVE) succeeds. Deleting sets Deleted rather than
 * removing the row.
 */
using Sakura.Core.Exceptions;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.FuelType.Models;
using Sakura.Modules.Glossary.Unit.Interfaces;
using Sakura.Modules.Glossary.Unit.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sakura.Modules.Glossary.Unit.Services
{
    public class UnitService : IUnitService
    {
        private readonly IUnitControlService _unitControlService;
        private readonly IUnitRepository _unitRepository;
        private readonly IEntityService _entityService;
        private readonly IEventService _eventService;

        public UnitService(
            IUnitControlService unitControlService, IUnitRepository unitRepository,
            IEntityService entityService,
            IEventService eventService)
        {
            _unitControlService = unitControlService;
            _unitRepository = unitRepository;
            _entityService = entityService;
            _eventService = eventService;
        }

        public async Task<UnitModel> CreateAsync(UnitModel data)
        {
            // These are the same three checks UpdateAsync makes. Null data, an empty Name, or a
            // PollingRate of zero or less throws before anything is stored.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (string.IsNullOrEmpty(data.Name))
                throw new ArgumentException(nameof(data.Name));

            if (data.PollingRate <= 0)
                throw new ArgumentException(nameof(data.PollingRate));

            // A fresh object is built instead of saving data, so the caller's Id, Entities,
            // Updated and Deleted are dropped and State is forced to DEACTIVE. Synchronized is
            // kept only when there is an ExternalId; with ExternalId null it becomes null whatever
            // was sent.
            var item = new UnitModel
            {
                ExternalId = data.ExternalId,
                IntegrationId = data.IntegrationId,
                Name = data.Name,
                PollingRate = data.PollingRate,
                Config = data.Config,
                State = UnitState.DEACTIVE,
                Type = data.Type,
                Created = DateTimeOffset.Now,
                Synchronized = data.ExternalId == null ? null : data.Synchronized,
            };

            item = await _unitRepository.CreateAsync(item);

            await _eventService.AddAsync(EventAction.AddUnit, item.Id, item);

            return item;
        }

        public async Task<List<UnitModel>> ImportAsync(List<UnitModel> data)
        {
            var createdItems = new List<UnitModel>();

            // Items are created one at a time in list order. The first invalid item throws and
            // ends the loop, and units created before it stay stored.
            foreach (var item in data)
            {
                createdItems.Add(await CreateAsync(item));
            }

            return createdItems;
        }

        public async Task<UnitModel> UpdateAsync(int id, UnitModel data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (string.IsNullOrEmpty(data.Name))
                throw new ArgumentException(nameof(data.Name));

            if (data.PollingRate <= 0)
                throw new ArgumentException(nameof(data.PollingRate));

            var item = await _unitRepository.GetAsync(id) 
                ?? throw new ObjectNotFoundException();

            var unitController = _unitControlService.GetUnit(item);

            if (unitController != null)
                throw new UnitNotStoppedException();

            // Only Name, PollingRate, Config and the timestamps change; ExternalId, IntegrationId,
            // Type and State keep their stored values. Synchronized follows the stored ExternalId,
            // not the one in data.
            item.Name = data.Name;
            item.PollingRate = data.PollingRate;
            item.Config = data.Config;
            item.Updated = DateTimeOffset.Now;
            item.Synchronized = item.ExternalId == null ? null : data.Synchronized;

            item = await _unitRepository.UpdateAsync(item);

            await _eventService.AddAsync(EventAction.UpdateUnit, item.Id, item);

            return item;
        }

        public async Task<UnitModel> UpdateStateAsync(int id, UnitState state)
        {
            var unit = await _unitRepository.GetAsync(id) ?? throw new ObjectNotFoundException();

            var unitController = _unitControlService.GetUnit(unit);

            // Starting needs no registered controller and at least one entity. Stopping happens
            // for any non-ACTIVE state while a controller exists. Asking for ACTIVE on a running
            // unit, or a non-active state on a stopped one, leaves the controller alone and only
            // rewrites State and Updated.
            if (unitController == null && state == UnitState.ACTIVE)
            {
                if (!unit.Entities.Any()) throw new UnitNotConfigureException();
                _unitControlService.Add(unit, unit.Entities);
            }
            else if (unitController != null && state != UnitState.ACTIVE)
            {
                _unitControlService.Remove(unit);
            }

            unit.State = state;
            unit.Updated = DateTimeOffset.Now;
                
            unit = await _unitRepository.UpdateAsync(unit);

            await _eventService.AddAsync(EventAction.UpdateUnitState, unit.Id, unit);

            return unit;
        }

        public async Task<UnitModel> DeleteAsync(int id, bool force = false)
        {
            var item = await _unitRepository.GetAsync(id) ?? throw new ObjectNotFoundException();

            var unitController = _unitControlService.GetUnit(item);

            if (unitController != null)
                throw new UnitNotStoppedException();

            // Linked entities block deletion unless force is true. With force, each entity is
            // deleted through IEntityService before the unit is marked deleted.
            if (item.Entities.Any())
            {
                if (!force)
                    throw new ExistLinkedDataException();
                else
                {
                    foreach (var entity in item.Entities)
                    {
                        await _entityService.DeleteAsync(entity.Id);
                    }
                }
            }
            
            item.Deleted = DateTimeOffset.Now;
            item = await _unitRepository.UpdateAsync(item);

            await _eventService.AddAsync(EventAction.DeleteUnit, item.Id, item);

            return item;
        }

    }
}

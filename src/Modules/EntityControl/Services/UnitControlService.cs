/*
 * Keeps a registry of running source units keyed by unit Id, each stored with its model and entity
 * list. Add builds a unit through UnitFactory and starts polling, and Remove stops and drops it.
 * The lookups find a unit, or the unit owning an entity, from the entity list given to Add. The
 * registry is a plain Dictionary with no locking.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using Sakura.Core.Entity;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Core.Exceptions;
using Sakura.Core.Factories;
using Sakura.Core.Unit;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.Unit.Models;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using TaskStatus = System.Threading.Tasks.TaskStatus;

namespace Sakura.Modules.EntityControl.Services;

public class UnitControlService : IUnitControlService, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Entries are added only after the factory returns a unit and removed only after that unit is
    /// stopped.
    /// </summary>
    private Dictionary<int, UnitAsnPair> units = new Dictionary<int, UnitAsnPair>();
    
    private class UnitAsnPair
    {
        public UnitModel unitModel;
        public SourceUnit unitController;
        public IEnumerable<EntityModel> Entities;
    }

    public UnitControlService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }


    public SourceUnit? Add(UnitModel unit, IEnumerable<EntityModel> entities)
    {
        // Re-adding an Id replaces the old unit by stopping and removing it first. If the factory
        // then returns null, that Id is left with no unit at all.
        if (units.ContainsKey(unit.Id))
        {
            units[unit.Id].unitController.Stop();
            Remove(unit);
        }
        var sourceUnit =  UnitFactory.CreateSourceUnit(unit, entities, _serviceProvider);
        if (sourceUnit == null) return null;
        
        UnitAsnPair unitAsn =  new UnitAsnPair(){ unitModel = unit,unitController = sourceUnit, Entities = entities};
        units.Add(unit.Id, unitAsn);
        sourceUnit.Run(unit.PollingRate);


        return sourceUnit;
    }

    public void ResumeExecution(int unitId)
    {
        // Resuming an Id that is not registered throws UnitStoppedException.
        if (!units.TryGetValue(unitId, out var unitAsn))
        {
            throw new UnitStoppedException();
        }
        unitAsn.unitController.ResumeExecution();
    }


    public IAsnEntity<Object>? GetAsnControl(int entityId)
    {
        var entityCtrl = GetEntityControl(entityId);
        
        if (entityCtrl == null)
        {
            return  null; 
        }
        // The cast throws InvalidCastException when the control object does not implement
        // IAsnEntity<Object>. Only an entity that no unit lists gives null.
        return (IAsnEntity<Object>)entityCtrl;
    }

    public IAdditiveEntity<Object>? GetAdditiveControl(int entityId)
    {
        var entityCtrl = GetEntityControl(entityId);
        
        if (entityCtrl == null)
        {
            return  null; 
        }
        return (IAdditiveEntity<Object>)entityCtrl;
    }

    public IEntity<Object>? GetEntityControl(int entityId)
    {
        // Units are scanned in dictionary order, and the first one whose entity list holds the Id
        // answers with its own control object, which may itself be null.
        foreach (var unit in units)
        {
            var entity = unit.Value.Entities.FirstOrDefault(u => u.Id == entityId);
            if (entity == null)
            {
                continue;
            }

            return unit.Value.unitController.GetEntityControl(entityId);
        }

        return null;
    }


    public SourceUnit? GetUnit(UnitModel? unit)
    {
        if (!(unit is null))
        {
            return GetUnit(unit.Id);
        }
        return null;
    }

    public SourceUnit? GetUnit(int unitId)
    {
        if (units.ContainsKey(unitId))
        {
            return units[unitId].unitController;
        }
        return null;
    }

    public SourceUnit? Remove(UnitModel unit)
    {
        if (!(unit is null))
            return Remove(unit.Id);
        return null;
    }

    public SourceUnit? Remove(int unitId)
    {
        // An unknown Id returns null. Otherwise the controller is stopped, its entry is dropped,
        // and it is handed back.
        if (!units.ContainsKey(unitId)) return null;
        SourceUnit unit = units[unitId].unitController;
        unit.Stop();
        units.Remove(unitId);
        return unit;
    }

    /// <summary>
    /// The container disposes this singleton when the host stops, so the units stop with it.
    /// </summary>
    public void Dispose()
    {
        // Keys are copied with ToList because Remove deletes entries during the loop, which a live
        // enumeration would not allow.
        foreach (var unitId in units.Keys.ToList())
            Remove(unitId);
    }
}

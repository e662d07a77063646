/*
 * Manages SourceUnit instances: Add takes a unit and its entities and returns a SourceUnit, Remove
 * and GetUnit accept either a model or an int id, and the Get*Control calls return entity, ASN or
 * additive controls.
 */
using System.Collections.Generic;
using Sakura.Core.Entity;
using Sakura.Core.Unit;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.EntityControl.Interfaces
{
    public interface IUnitControlService
    {
        SourceUnit Add(UnitModel unit, IEnumerable<EntityModel> entities);

        SourceUnit Remove(UnitModel unit);

        SourceUnit Remove(int unitId);
        
        void ResumeExecution(int unitId);

        SourceUnit GetUnit(UnitModel unit);

        SourceUnit GetUnit(int unitId);

        IEntity<object> GetEntityControl(int entityId);

        Core.Entity.IAsnEntity<object> GetAsnControl(int asnId);
        
        Core.Entity.IAdditiveEntity<object> GetAdditiveControl(int entityId);

    }
}

/*
 * Pairs a unit model with an untyped payload given at construction.
 */
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Core.Dto
{
    public class UnitUpdatedModelDto
    {
        public UnitModel Unit { get; set; }
        public object Payload { get; set; }

        public UnitUpdatedModelDto(UnitModel unit, object payload)
        {
            Unit = unit;
            Payload = payload;
        }
    }
}

/*
 * Single unit kind, UniversalFillingUnit = 0, which is also the default value.
 */
namespace Sakura.Modules.Glossary.Unit.Models
{
    public enum UnitType
    {
        UniversalFillingUnit = 0
    }
}

/*
 * No member is zero, so default(UnitState) names no state.
 */
namespace Sakura.Modules.Glossary.Unit.Models
{
	public enum UnitState
	{
		ACTIVE = 1,
		DEACTIVE = 2,
		ARCHIVED = 3
	}
}

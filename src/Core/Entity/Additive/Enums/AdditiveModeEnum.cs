/*
 * Lists the modes of an additive: none, by command, by dose, or ByTzk, valued 0 to 3.
 */
namespace Sakura.Core.Entity.Additive.Enums;

public enum AdditiveModeEnum
{
    NoMode = 0,
    ByCommand = 1,
    ByDose = 2,
    ByTzk = 3
}

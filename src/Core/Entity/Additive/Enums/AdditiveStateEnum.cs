/*
 * States of an additive unit, with values running 0 to 5 in sequence and then 10 and 40 for the
 * two interrupt states.
 */
namespace Sakura.Core.Entity.Additive.Enums;

public enum AdditiveStateEnum
{
    Disable = 0,
    Stop = 1,
    FillingAllowed = 2,
    Filling = 3,
    WaitFinish = 4,
    Finish = 5,
    Interrupt = 10,
    BlockInterrupt = 40
}

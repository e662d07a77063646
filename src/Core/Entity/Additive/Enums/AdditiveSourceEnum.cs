/*
 * Lists where an additive task comes from, numbered 0 to 4, where 0 means no source.
 */
namespace Sakura.Core.Entity.Additive.Enums;

public enum AdditiveSourceEnum
{
    NoSource = 0,
    Sakura = 1,
    Panel = 2,
    ExternalSource = 3,
    TechnologicalSource = 4
}

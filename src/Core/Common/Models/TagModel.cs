/*
 * Describes a tag by name, description, alarm level, value, type name and byte count, with
 * AlarmType ranking Info, Warning and Error from 0 to 2.
 */
namespace Sakura.Core.Common.Models;

public enum AlarmType
{
    Info = 0,
    Warning = 1,
    Error = 2
}

public class TagModel
{
    public string Name { get; set; }
    public string Description { get; set; }
    public AlarmType AlarmType { get; set; }
    public object Value { get; set; }
    public string TypeName { get; set; }

    public int CountByte { get; set; }
}

/*
 * Plain data for one shift; EndTime stays null until ShiftManager.CloseShift stamps it, and Clone
 * copies shallowly, so the copy shares the same User object.
 */
using Sakura.Modules.Glossary.User.Models;
using System;

namespace Sakura.Modules.Shift.Models;

public class ShiftModel : ICloneable
{
    public int Id { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public int UserId { get; set; }

    public UserModel User { get; set; }
    public UserRole Type { get; set; }
    public object Clone()
    {
        return MemberwiseClone();
    }
}

/*
 * Carries a shift's id, user id, start time and user name to API callers; UserName is null when
 * the shift has no User object attached.
 */
using Sakura.Modules.Shift.Models;

namespace Sakura.Modules.Shift.Dto;

public class ShiftDto
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public string? UserName { get; set; }

    public ShiftDto()
    {
    }

    public ShiftDto(ShiftModel shift)
    {
        Id = shift.Id;
        UserId = shift.UserId;
        StartTime = shift.StartTime;
        UserName = shift.User?.Name;
    }
}

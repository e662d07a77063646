/*
 * Copies a shift's start and end times into a template DTO and nests the shift's user as a
 * UserDto.
 */
using Sakura.Modules.Shift.Models;

namespace Sakura.Core.Common.TemplateEngine.DTO;

public class ShiftDto
{
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public UserDto User { get; set; }

    public ShiftDto() { }
    public ShiftDto(ShiftModel shift)
    {
        StartTime = shift.StartTime;
        EndTime = shift.EndTime;
        // ShiftReportGenerator loads the shift's user with Include before it builds this DTO.
        User = new UserDto(shift.User);
    }
}

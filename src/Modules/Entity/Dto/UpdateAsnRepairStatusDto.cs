/*
 * Carries a text Message and a boolean State for an Asn repair-status update.
 */
namespace Sakura.Modules.Entity.Dto;

public class UpdateAsnRepairStatusDto
{
    public string Message { get; set; }
    public bool State { get; set; }
}

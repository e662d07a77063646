/*
 * Entity record that points to one AsnModel through AsnId and stores a Mode string.
 */
namespace Sakura.Modules.Entity.Models;

public class AdditiveAsnModel : EntityModel
{
    public int AsnId { get; set; }
    public AsnModel Asn { get; set; }
    public string Mode { get; set; }
    
}

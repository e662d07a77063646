/*
 * A row that pairs a ParentId with a ChildId under its own Id.
 */
namespace Sakura.Modules.Entity.Models;

public class EntityHierarchyModel
{
    public int Id { get; set; }
    public int ParentId { get; set; }
    public int ChildId { get; set; }
}

/*
 * Shapes the resource metadata: each resource type is listed with its attributes, each given by
 * name and type.
 */
using Sakura.Modules.Resource.Enums;

namespace Sakura.Modules.Resource.Models;

public class ResourceMetaAttributeModel
{
    public string Name { get; set; }
    public string Type { get; set; }
}

public class ResourceMetaModel
{
    public ResourceType Resource { get; set; }
    public List<ResourceMetaAttributeModel> Attributes { get; set; }
}

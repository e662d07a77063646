/*
 * One entity of an imported configuration; its file-local Id is mapped to a stored id, Type
 * selects the create path, and Children form the hierarchy.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Entity.Enums;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationEntityModel
{
    public int Id { get; set; }
    public EntityType Type { get; set; }
    public Dictionary<string, string> Attributes { get; set; }
    public ConfigurationMetaModel Meta { get; set; }
    public ConfigurationSetting Setting { get; set; }
    public List<ConfigurationChildrenModel> Children { get; set; }
}

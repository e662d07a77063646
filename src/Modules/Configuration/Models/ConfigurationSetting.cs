/*
 * Entity setting section: raw JSON values by key, block layout metadata and view attributes; the
 * unit import stores it as serialized JSON for every entity kind.
 */
using System.Collections.Generic;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationSetting
{
    public Dictionary<string, JToken> Data { get; set; }
    public List<ConfigurationSettingMetaBlock> Meta { get; set; }
    public List<ConfigurationSettingViewAttribute> View { get; set; }
}

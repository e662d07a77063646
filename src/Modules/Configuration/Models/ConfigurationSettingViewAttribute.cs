using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sakura.Modules.Configuration.Models;

/// <summary>
/// One element of a setting's view, as the configuration tool writes it; kept whole.
/// </summary>
public class ConfigurationSettingViewAttribute
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; }
}

/*
 * Entity meta as read from a configuration file. The unit import stores it as JSON: controllers
 * keep MappingTable and Attributes, generic entities also keep Signals, and ASN and additive
 * entities keep all of it.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationMetaModel
{
    public object MappingTable { get; set; }
    public List<string> Types { get; set; }
    public Dictionary<string, List<ConfigurationAttributeModel>> Attributes { get; set; }
    public List<ConfigurationSignalModel> Signals { get; set; }
    public List<ConfigurationAlgorithmModel> Algorithms { get; set; }
    public List<ConfigurationErrorModel> ExternalErrors { get; set; }
    public Dictionary<int, string> ErrorCodes { get; set; }
}

/*
 * Algorithm entry; the unit import uses the first entry's Label for new ASN records.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationAlgorithmModel
{
    public string Label { get; set; }
}

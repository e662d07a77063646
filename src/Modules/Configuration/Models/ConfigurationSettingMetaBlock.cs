/*
 * Layout of a named settings block: its size, its block offsets, a multiple-block flag, an
 * optional UsedFor value and the attributes placed inside it by offset.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationSettingMetaBlock
{
    public string Name { get; set; }
    public string Description { get; set; }
    public UsedFor? UsedFor { get; set; }
    public bool IsMultipleBlock { get; set; }
    public ushort SizeBlock { get; set; }
    public List<ushort> OffsetBlocks { get; set; }
    public List<ConfigurationSettingMetaBlockAttribute> Attributes { get; set; }
}

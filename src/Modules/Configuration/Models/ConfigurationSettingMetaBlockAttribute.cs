/*
 * One field inside a settings block, located by its offset and typed by
 * ConfigurationFieldTypeEnum.
 */
using System;
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationSettingMetaBlockAttribute
{
    public string Name { get; set; }
    public ConfigurationFieldTypeEnum Type { get; set; }
    public ushort Offset { get; set; }
}

/*
 * One keyed item inside an attribute's Data list, with its own label, alias, per-bit history mode
 * and optional state alarm.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationAttributeDataItemModel
{
    public uint Key { get; set; }
    public string Label { get; set; }
    public string Alias { get; set; }
    public ConfigurationAttributeBitHistoryModeModel HistoryMode { get; set; }
    public ConfigurationAttributeStateAlarmItem StateAlarm { get; set; }
}

/*
 * Describes one attribute in entity meta: how its value is typed, stored, formatted and shown,
 * plus its history mode and any limit alarms and per-item data. Instances are grouped by string
 * key in ConfigurationMetaModel.Attributes, and every entity kind the unit import handles keeps
 * that dictionary in the meta JSON it stores.
 */
using System;
using System.Collections.Generic;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationAttributeModel
{
    public string Name { get; set; }
    public string Label { get; set; }
    public ConfigurationFieldTypeEnum Type { get; set; }
    public ConfigurationFieldTypeEnum StorageType { get; set; }
    public string Format { get; set; }
    public string Unit { get; set; }
    public ConfigurationAttributeCategoryType Category { get; set; }
    public ConfigurationAttributeAccessType Access { get; set; }
    public ConfigurationAttributeHistoryModeModel HistoryMode { get; set; }
    public List<ConfigurationAttributeLimitAlarmItem> LimitAlarm { get; set; }
    public List<ConfigurationAttributeDataItemModel> Data { get; set; }
}

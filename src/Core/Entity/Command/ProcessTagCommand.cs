/*
 * Watches an entity's polled values on every cycle and reports changes, tracking single bits of
 * bit-field attributes and whole attribute values separately. The constructor resolves the signal,
 * event and alarm managers and has Init turn the attribute configuration into two watch lists: one
 * of bit signals and one of measurements. Each Execute call looks up every watched item in the
 * polled data by group and attribute name. It compares the item with the value kept from the
 * previous call, and on a change pushes history records, change events or alarms before storing
 * the new value. The lists and their stored values persist between calls, so change detection
 * relies on the same instance being executed on each cycle.
 */
using Microsoft.Extensions.DependencyInjection;
using Sakura.Core.Common.Models;
using Sakura.Modules.Alarm.Dto;
using Sakura.Modules.Alarm.Managers;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.EntitySignal.Dto;
using Sakura.Modules.EntitySignal.Managers;

namespace Sakura.Core.Entity.Command;

/// <summary>
/// Команда для подготовки параметров и сигналов оборудования к событиям и тревогам.
/// </summary>
public class ProcessTagCommand : EntityCommand
{
    private readonly EntityModel _entity;
    private readonly EntitySignalManager _entitySignalManager;
    private readonly EventManager _eventManager;
    private readonly AlarmManager _alarmManager;

    /// <summary>
    /// Filled once by Init. Each item's Value carries the last seen state from one Execute call to
    /// the next, and null means not seen yet.
    /// </summary>
    private readonly List<SignalItem> _signals = [];
    private readonly List<MeasurementItem> _measurements = [];

    /// <inheritdoc/>
    public override string CommandName { get; protected set; } = "ProcessTagCommand";

    /// <summary>
    /// Конструктор класса.
    /// </summary>
    /// <param name="entity">Модель объекта.</param>
    /// <param name="attributes">Список атрибутов объекта.</param>
    /// <param name="serviceProvider">Провайдер служб.</param>
    public ProcessTagCommand(
        EntityModel entity,
        Dictionary<string, List<ConfigurationAttributeModel>> attributes,
        IServiceProvider serviceProvider)
    {
        _entity = entity;
        
        _entitySignalManager = serviceProvider.GetService<EntitySignalManager>();
        _eventManager = serviceProvider.GetService<EventManager>();
        _alarmManager = serviceProvider.GetService<AlarmManager>();

        // The watch lists are built only here, so later changes to the attribute configuration are
        // not picked up by this instance.
        Init(attributes);
    }

    /// <inheritdoc/>
    public override bool Execute(Dictionary<string, Dictionary<string, object>> data)
    {
        // With nothing to watch, the command completes at once with a positive result. Otherwise
        // this method never sets Completed and always returns false, so the command stays active
        // for every cycle.
        if (!_signals.Any() && !_measurements.Any())
        {
            Completed = DateTimeOffset.Now;
            Result = true;
            return true;
        }

        var now = DateTimeOffset.Now;

        Counter++;

        foreach (var item in _signals)
        {
            // Items whose group or attribute is missing from this cycle's data are skipped and
            // keep their old value, so a gap in polling does not count as a change.
            if (!data.TryGetValue(item.Group, out var groupItem))
            {
                continue;
            }

            if (!groupItem.TryGetValue(item.Item, out var rawSignalValue))
            {
                continue;
            }

            var currentValue = GetSignalState(rawSignalValue, item.Bit);

            // Value starts as null, so the first reading of every signal counts as a change and
            // emits its history record and state alarm once. After that, only flips of the bit do.
            if (item.Value == currentValue)
            {
                continue;
            }

            if (item.HistoryMode != null)
            {
                _entitySignalManager.Push(new EntitySignalShortDto
                {
                    EntityId = _entity.Id,
                    Tag = item.Name,
                    Message = item.HistoryMode.Label,
                    Type = item.HistoryMode.Type,
                    State = currentValue,
                    DateTime = now
                });
            }

            if (item.StateAlarm != null)
            {
                // The state alarm is pushed on every change of the bit in both directions, with
                // the bit as CurrentValue and the configured bool as LimitValue under "="; this
                // method does not compare them itself.
                _alarmManager.Push(new AlarmEmitDto
                {
                    EntityId = _entity.Id,
                    Tag = item.Name,
                    CurrentValue = currentValue,
                    LimitValue = item.StateAlarm.LimitValue,
                    Operator = "=",
                    Description = item.StateAlarm.Description,
                    DateTime = now,
                    Priority = item.StateAlarm.Priority,
                    Instruction = item.StateAlarm.Instruction
                });
            }

            item.Value = currentValue;
        }

        foreach (var item in _measurements)
        {
            if (!data.TryGetValue(item.Group, out var groupItem))
            {
                continue;
            }

            if (!groupItem.TryGetValue(item.Item, out var rawValue))
            {
                continue;
            }

            // Unlike signals, the first reading of a measurement is only remembered. No event or
            // alarm fires until a later value differs from it.
            if (item.Value == null)
            {
                item.Value = rawValue;
                continue;
            }

            // object.Equals compares boxed values by type as well as value, so an int 5 followed
            // by a long 5 counts as a change.
            if (object.Equals(item.Value, rawValue))
            {
                continue;
            }

            if (item.HistoryMode != null)
            {
                // Both values go through the same label lookup, so the event shows matching
                // enumerated values as label and number on both sides.
                var oldValue = FormatMeasurementValue(item.Value, item.HistoryMode.Data);
                var newValue = FormatMeasurementValue(rawValue, item.HistoryMode.Data);

                _eventManager.Add(EventAction.EntityChangeMeasurementParameter, new
                {
                    EntityId = _entity.Id,
                    EntityName = _entity.Name,
                    TagName = item.Name,
                    Message = item.HistoryMode.Label,
                    PrevValue = oldValue,
                    CurrentValue = newValue
                }, entityId: _entity.Id);
            }

            // Every configured limit is pushed on each change with the raw value and its operator;
            // this method does not evaluate the operator or the limit.
            if (item.LimitAlarm != null)
            {
                foreach (var alarm in item.LimitAlarm)
                {
                    _alarmManager.Push(new AlarmEmitDto
                    {
                        EntityId = _entity.Id,
                        Tag = item.Name,
                        CurrentValue = rawValue,
                        LimitValue = alarm.LimitValue,
                        Operator = alarm.Operator,
                        Description = alarm.Description,
                        DateTime = now,
                        Priority = alarm.Priority,
                        Instruction = alarm.Instruction
                    });
                }
            }

            item.Value = rawValue;
        }

        return false;
    }

    /// <summary>
    /// Walks every attribute group and skips write-only attributes. A bit-field attribute with Data
    /// yields one SignalItem for each data item that has a history mode or a state alarm.
    /// Independently of that, any attribute with a history mode or a non-empty limit alarm list
    /// yields a MeasurementItem, so a bit-field attribute can be watched both bit by bit and as a
    /// whole value.
    /// </summary>
    private void Init(Dictionary<string, List<ConfigurationAttributeModel>> attributes)
    {
        foreach (var keyValuePair in attributes)
        {
            foreach (var attributeModel in keyValuePair.Value)
            {
                if (attributeModel.Access == ConfigurationAttributeAccessType.W)
                {
                    continue;
                }
                
                if (attributeModel.Type == ConfigurationFieldTypeEnum.BitField && attributeModel.Data != null)
                {
                    foreach (var dataItem in attributeModel.Data)
                    {
                        if (dataItem.HistoryMode == null && dataItem.StateAlarm == null)
                        {
                            continue;
                        }

                        // The data key becomes the bit number. The name identifies the bit in
                        // alarms and history: group G, attribute A and data key 3 give "G.A[3]".
                        var item = new SignalItem
                        {
                            Group = keyValuePair.Key,
                            Item = attributeModel.Name,
                            Bit = (ushort)dataItem.Key,
                            Name = $"{keyValuePair.Key}.{attributeModel.Name}[{dataItem.Key}]",
                            Value = null
                        };

                        if (dataItem.HistoryMode != null)
                        {
                            // The history category maps to an AlarmType, and unknown categories
                            // fall back to Info.
                            item.HistoryMode = new SignalHistoryModeItem
                            {
                                Label = dataItem.HistoryMode.Description,
                                Type = TransformAttributeCategory(dataItem.HistoryMode.Category)
                            };
                        }

                        if (dataItem.StateAlarm != null)
                        {
                            item.StateAlarm = new SignalStateAlarmItem
                            {
                                LimitValue = dataItem.StateAlarm.Value,
                                Description = dataItem.StateAlarm.Description,
                                Priority = dataItem.StateAlarm.Priority,
                                Instruction = dataItem.StateAlarm.Instruction
                            };
                        }

                        _signals.Add(item);
                    }
                }

                if (attributeModel.HistoryMode == null && (attributeModel.LimitAlarm == null || !attributeModel.LimitAlarm.Any()))
                {
                    continue;
                }

                var measurement = new MeasurementItem
                {
                    Group = keyValuePair.Key,
                    Item = attributeModel.Name,
                    Name = keyValuePair.Key + "." + attributeModel.Name,
                    Value = null
                };

                if (attributeModel.HistoryMode != null)
                {
                    // The attribute's data items are kept so that FormatMeasurementValue can show
                    // enumerated values by their label.
                    measurement.HistoryMode = new MeasurementHistoryModeItem
                    {
                        Label = attributeModel.HistoryMode.Description,
                        Data = attributeModel.Data
                    };
                }

                if (attributeModel.LimitAlarm != null)
                {
                    measurement.LimitAlarm = attributeModel.LimitAlarm.Select(u => new MeasurementLimitAlarmItem
                    {
                        Operator = u.Operator,
                        LimitValue = u.Value,
                        Priority = u.Priority,
                        Instruction = u.Instruction,
                        Description = u.Description
                    }).ToList();
                }

                _measurements.Add(measurement);
            }
        }
    }

    /// <summary>
    /// Tests one bit of an integer by shifting right by bit and keeping the lowest bit. For
    /// example, 5 (binary 101) with bit 2 gives 1, so true, and with bit 1 gives false. Only the
    /// six listed integer types are recognised; byte, bool, floating point and any other type read
    /// as false. C# masks the shift count to 5 bits for 32-bit operands, including promoted short
    /// and ushort, and to 6 bits for 64-bit ones.
    /// </summary>
    private static bool GetSignalState(object signalValue, ushort bit)
    {
        return signalValue switch
        {
            ushort v1 => ((v1 >> bit) & 1) != 0,
            short v2 => ((v2 >> bit) & 1) != 0,
            uint v3 => ((v3 >> bit) & 1) != 0,
            int v4 => ((v4 >> bit) & 1) != 0,
            ulong v5 => ((v5 >> bit) & 1) != 0,
            long v6 => ((v6 >> bit) & 1) != 0,
            _ => false
        };
    }


    /// <summary>
    /// Maps a configured category to the alarm type used for signal history records; any category
    /// other than Info, Warning and Error becomes Info.
    /// </summary>
    private static AlarmType TransformAttributeCategory(ConfigurationAttributeCategoryType attributeCategory)
    {
        return attributeCategory switch
        {
            ConfigurationAttributeCategoryType.Info => AlarmType.Info,
            ConfigurationAttributeCategoryType.Warning => AlarmType.Warning,
            ConfigurationAttributeCategoryType.Error => AlarmType.Error,
            _ => AlarmType.Info
        };
    }

    /// <summary>
    /// Without data items, the value is returned as is. Otherwise it is converted to int and
    /// matched against the item keys: 2 with an item of Key 2 and Label X becomes "X (2)". Without
    /// a match, or when Convert.ToInt32 throws, the original value is returned. A double such as
    /// 2.6 is rounded to 3 before the lookup.
    /// </summary>
    private static object FormatMeasurementValue(object value, List<ConfigurationAttributeDataItemModel>? data)
    {
        if (data == null)
        {
            return value;
        }

        try
        {
            var intValue = Convert.ToInt32(value);
            var model = data.FirstOrDefault(u => u.Key == intValue);

            return model == null ? value : $"{model.Label} ({intValue})";
        }
        catch (Exception)
        {
            return value;
        }
    }

    /// <summary>
    /// Group and Item locate the raw value in the polled data, and Bit selects the bit within it.
    /// </summary>
    private class SignalItem
    {
        public string Group { get; set; } = default!;
        public string Item { get; set; } = default!;
        public ushort Bit { get; set; }
        public string Name { get; set; } = default!;
        public bool? Value { get; set; }
        public SignalHistoryModeItem? HistoryMode { get; set; }
        public SignalStateAlarmItem? StateAlarm { get; set; }
    }

    private class SignalHistoryModeItem
    {
        public string Label { get; set; } = default!;
        public AlarmType Type { get; set; }
    }

    /// <summary>
    /// LimitValue is the bit state that the state alarm is pushed against.
    /// </summary>
    private class SignalStateAlarmItem
    {
        public bool LimitValue { get; set; }
        public string Description { get; set; } = default!;
        public int Priority { get; set; }
        public string Instruction { get; set; } = default!;
    }

    /// <summary>
    /// Value holds the raw reading from the previous cycle. It stays null until the first reading,
    /// which Execute records silently.
    /// </summary>
    private class MeasurementItem
    {
        public string Group { get; set; } = default!;
        public string Item { get; set; } = default!;
        public string Name { get; set; } = default!;
        public object Value { get; set; } = default!;
        public MeasurementHistoryModeItem? HistoryMode { get; set; }
        public List<MeasurementLimitAlarmItem>? LimitAlarm { get; set; }
    }

    private class MeasurementHistoryModeItem
    {
        public string Label { get; set; } = default!;
        public List<ConfigurationAttributeDataItemModel>? Data { get; set; }
    }

    /// <summary>
    /// One configured limit. Its Operator text is passed through to the alarm unchanged.
    /// </summary>
    private class MeasurementLimitAlarmItem
    {
        public string Operator { get; set; } = default!;
        public float LimitValue { get; set; }
        public string Description { get; set; } = default!;
        public int Priority { get; set; }
        public string Instruction { get; set; } = default!;
    }
}

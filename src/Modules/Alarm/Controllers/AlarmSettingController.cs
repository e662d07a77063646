/*
 * Builds alarm setting rows by reading each entity's JSON meta and turning the limit and state
 * alarms declared on its attribute columns into AlarmSettingModel entries. Entities, priorities
 * and instructions are each loaded once per request. Priorities are then matched in memory by
 * their priority number, and instructions by their code. Limit alarms get a tag of the form
 * group.column and state alarms a tag of the form group.column[key], and both kinds go into one
 * flat list.
 */
using Microsoft.AspNetCore.Mvc;
using Sakura.Modules.Alarm.Models;
using Newtonsoft.Json;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Glossary.AlarmPriority.Interfaces;
using Sakura.Modules.Glossary.Instruction.Interfaces;

namespace Sakura.Modules.Alarm.Controllers;

[Route("api/alarm-setting")]
[ApiController]
public class AlarmSettingController : ControllerBase
{
    private readonly IEntityRepository _entityRepository;
    private readonly IAlarmPriorityRepository _alarmPriorityRepository;
    private readonly IInstructionRepository _instructionRepository;


    public AlarmSettingController(IEntityRepository entityRepository,
        IAlarmPriorityRepository alarmPriorityRepository,
        IInstructionRepository instructionRepository)
    {
        _entityRepository = entityRepository;
        _alarmPriorityRepository = alarmPriorityRepository;
        _instructionRepository = instructionRepository;
    }

    public async Task<ActionResult> GetAsync()
    {
        var items = await _entityRepository.GetAsync();
        var list = new List<AlarmSettingModel>();
        var priorities = await _alarmPriorityRepository.GetAsync();
        var instructions = await _instructionRepository.GetAsync();
        foreach (var item in items)
        {
            // Entities without a meta, or without attributes in it, are skipped.
            var meta = item?.Meta == null ? null : JsonConvert.DeserializeObject<ConfigurationMetaModel>(item.Meta);
            if (meta?.Attributes == null) continue;
            // Each attribute entry deconstructs into a group name and its columns. The group
            // becomes the first part of every tag built below.
            foreach (var (group, row) in meta.Attributes)
            {
                foreach (var column in row)
                {
                    // A null LimitAlarm list counts as empty, so the column adds no limit rows.
                    foreach (var alarm in column.LimitAlarm ?? [])
                    {
                        // Limit alarms need an instruction and a nonzero priority. The fallback
                        // text names the threshold.
                        if (alarm.Instruction != null && alarm.Priority != 0)
                        {
                            // Find returns null when no priority has this number, and the row is
                            // still added with a null AlarmPriorityId and AlarmPriority. The same
                            // holds for an unknown instruction code.
                            var priority = priorities.Find(u => u.Priority == alarm.Priority);
                            var instruction = instructions.Find(u => u.Code == alarm.Instruction);
                            // For group Pump and column Pressure the tag is Pump.Pressure. With
                            // Category Pressure, entity P1, operator > and value 5, the fallback
                            // text reads Pressure P1 > 5 threshold.
                            list.Add(new AlarmSettingModel()
                            {
                                EntityId = item.Id,
                                Tag = $"{group}.{column.Name}",
                                Operator = alarm.Operator,
                                Value = alarm.Value,
                                AlarmPriorityId = priority?.Id,
                                AlarmPriority = priority,
                                InstructionId = instruction?.Id,
                                Instruction = instruction,
                                Description = alarm.Description ??
                                              $"{column.Category} {item.Name} {alarm.Operator} {alarm.Value} threshold",
                            });
                        }
                    }
                    // State alarms sit on each entry of column.Data, and a null Data list counts
                    // as empty.
                    foreach (var data in column.Data ?? [])
                    {
                        var alarm = data.StateAlarm;
                        // A null StateAlarm passes the priority test, since null is not 0, but
                        // fails the instruction test and is skipped.
                        if (alarm?.Priority != 0 && alarm?.Instruction != null)
                        {
                            var priority = priorities.Find(u => u.Priority == alarm.Priority);
                            var instruction = instructions.Find(u => u.Code == alarm.Instruction);
                            // For key 2 the tag becomes Pump.Pressure[2]. State takes the alarm
                            // value, while Operator and Value stay unset. The fallback text ends
                            // in Data/2.
                            list.Add(new AlarmSettingModel()
                            {
                                EntityId = item.Id,
                                Tag = $"{group}.{column.Name}[{data.Key}]",
                                State = alarm.Value,
                                AlarmPriorityId = priority?.Id,
                                AlarmPriority = priority,
                                InstructionId = instruction?.Id,
                                Instruction = instruction,
                                Description = alarm.Description ??
                                              $"{column.Category} {item.Name} {nameof(column.Data)}/{data.Key}"
                            });
                        }
                    }
                }
            }
        }

        // When no entity declares any alarm, the list comes back empty.
        return Ok(list);
    }
}

using Microsoft.AspNetCore.Mvc;
using Sakura.Modules.Alarm.Models;
using Sakura.Modules.Configuration.Controllers;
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

    /// <summary>
    /// Flattens limit and state alarms from configuration-module entities into one setting list.
    /// Instruction or Priority stays null when no glossary entry matches.
    /// </summary>
    public async Task<ActionResult> GetAsync()
    {
        var items = await _entityRepository.GetListAsync();
        var list = new List<AlarmSettingModel>();
        var priorities = await _alarmPriorityRepository.GetListAsync();
        var instructions = await _instructionRepository.GetListAsync();
        foreach (var item in items)
        {
            // Entities without a payload, or owned by another module, are skipped.
            if (item?.Meta?.Payload == null || item.Meta.ModuleId != ConfigurationController.ModuleId) continue;
            foreach (var row in item.Meta.Payload.Values)
            {
                foreach (var column in row)
                {
                    foreach (var alarm in column.Alarms.LimitAlarms)
                    {
                        // Limit alarms need an instruction and a nonzero priority. The fallback
                        // text names each set threshold: Lower 5 and Upper 90 yield both phrases,
                        // while an unset one leaves blank spaces.
                        if (alarm.Instruction != null && alarm.Priority != 0)
                        {
                            list.Add(new AlarmSettingModel()
                            {
                                Category = nameof(column.Category),
                                Instruction = instructions.Find(u => u.Code == alarm.Instruction),
                                Priority = priorities.Find(u => u.Priority == alarm.Priority),
                                Description = alarm.Message ??
                                              $"{column.Category} {item.Name} {(alarm.Lower != null ? $"extend to {alarm.Lower} threshold" : "")} {(alarm.Upper != null ? $"exceed to {alarm.Upper} threshold" : "")}",
                            });
                        }
                    }
                    foreach (var alarm in column.DataItems)
                    {
                        // A missing StateAlarm passes the priority test, since null differs from
                        // 0, and is then rejected by the instruction test.
                        if (alarm.StateAlarm?.Priority != 0 && alarm.StateAlarm?.Instruction != null)
                        {
                            list.Add(new AlarmSettingModel()
                            {
                                Category = nameof(column.Category),
                                Instruction = instructions.Find(u => u.Code == alarm.StateAlarm.Instruction),
                                Priority = priorities.Find(u => u.Priority == alarm.StateAlarm.Priority),
                                Description = alarm.StateAlarm.Message ??
                                              $"{column.Category} {item.Name} {nameof(column.DataItems)}/{alarm.Address}"
                            });
                        }
                    }
                }
            }
        }

        return Ok(list);
    }
}

/*
 * Registers the alarm module's services and maps its table. AlarmManager is a singleton, so the
 * whole application shares one reading batch and one set of glossary lookups. Each scoped handler
 * and service reaches that same instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Core.Common;
using Sakura.Modules.Alarm.Dto;
using Sakura.Modules.Alarm.Handlers;
using Sakura.Modules.Alarm.Interfaces;
using Sakura.Modules.Alarm.Managers;
using Sakura.Modules.Alarm.Models;
using Sakura.Modules.Alarm.Repositories;
using Sakura.Modules.Alarm.Services;
using Sakura.Modules.Event.Models;

namespace Sakura.Modules.Alarm;

public class AlarmModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        builder.AddSingleton<AlarmManager>();
        builder.AddScoped<IAlarmService, AlarmService>();
        builder.AddScoped<IAlarmRepository, AlarmRepository>();
        builder.AddScoped<IHubHandler<EventModel>, UpdateAlarmGlossaryHandler>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        // Stores alarms in table "Alarm" under schema "system".
        builder.Entity<AlarmModel>().ToTable("Alarm", "system");
    }
}

/*
 * Registers the event module's services in the dependency container and maps the event entity onto
 * the database schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Event.Repositories;
using Sakura.Modules.Event.Services;

namespace Sakura.Modules.Event
{
    public class EventModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            // One EventManager instance is shared across all scopes, while the service and
            // repository are created per scope.
            builder.AddSingleton<EventManager>();
            builder.AddScoped<IEventService, EventService>();
            builder.AddScoped<IEventRepository, EventRepository>();
        }

        public void SetupContext(ModelBuilder builder)
        {
            builder.Entity<EventModel>().ToTable("Event", "system");
            // Payload is stored in a json column and is held as a string on the model.
            builder.Entity<EventModel>(u => u.Property(p => p.Payload).HasColumnType("json"));
            // The Action enum is saved as its integer value, so reordering enum members would
            // change the meaning of stored rows.
            builder.Entity<EventModel>()
                .Property(e => e.Action)
                .HasConversion<int>();
        }
    }
}

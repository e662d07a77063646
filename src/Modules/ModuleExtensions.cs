/*
 * Finds every class in the assembly that declares IModule and implements that interface, creates
 * each one through its parameterless constructor, and lets each module add services or configure
 * the EF Core model. Each call to GetModules creates new instances, so service registration and
 * model setup use separate module objects.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules;

namespace Sakura.Modules
{
    public static class ModuleExtensions
    {
        public static IServiceCollection AddSakuraModules(this IServiceCollection builder)
        {
            var modules = GetModules();

            foreach (var module in modules)
            {
                module.RegisterModule(builder);
            }

            return builder;
        }

        public static void SetupSakuraContext(this ModelBuilder builder)
        {
            var modules = GetModules();

            foreach (var module in modules)
            {
                module.SetupContext(builder);
            }
        }

        private static IEnumerable<IModule> GetModules()
        {
            // Any class that can be assigned to IModule is included, so adding a module needs only
            // a new class in this assembly and no manual registration.
            return typeof(IModule).Assembly
                .GetTypes()
                .Where(u => u.IsClass && u.IsAssignableTo(typeof(IModule)))
                .Select(Activator.CreateInstance)
                .Cast<IModule>();
        }
    }
}

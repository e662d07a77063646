/*
 * Module contract that registers services into the DI container and configures the EF Core model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Sakura.Modules
{
    public interface IModule
    {
        void RegisterModule(IServiceCollection builder);

        void SetupContext(ModelBuilder builder);
    }
}

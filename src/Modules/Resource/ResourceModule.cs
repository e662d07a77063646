/*
 * Registers the resource metadata service as one shared instance for the whole application and
 * adds nothing to the database model, since SetupContext is empty.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Resource.Interfaces;
using Sakura.Modules.Resource.Services;

namespace Sakura.Modules.Resource
{
    public class ResourceModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddSingleton<IResourceService, ResourceService>();
        }

        public void SetupContext(ModelBuilder builder) { }
    }
}

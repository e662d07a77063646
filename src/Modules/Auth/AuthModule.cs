/*
 * Module registration for authentication: it adds AuthService to the container and maps no
 * entities into the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Auth.Services;

namespace Sakura.Modules.Auth;

public class AuthModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        // Scoped, like the UserManagerService it goes through.
        builder.AddScoped<AuthService>();
    }

    public void SetupContext(ModelBuilder builder)
    {
    }
}

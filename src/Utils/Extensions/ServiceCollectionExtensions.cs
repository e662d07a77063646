/*
 * Registers options of type T bound to a configuration section, plus a transient
 * IWritableOptions<T> built from the host environment, the options monitor, the configuration
 * root, the section key and a file name.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Sakura.Core.Common;

namespace Sakura.Utils.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// <para>Регистрация конфигурации</para>
    /// <para>var section = Configuration.GetSection("App");</para>
    /// <para>_ = services.ConfigureWritable<AppOptions>(section, "appsettings.json");</para>
    /// </summary>

    public static void ConfigureWritable<T>(
        this IServiceCollection services,
        IConfigurationSection section,
        string file = "appsettings.json") where T : class, new()
    {
        // Binding T to the section here lets the monitor resolved below read its values from that
        // section.
        _ = services.Configure<T>(section);
        
        _ = services.AddTransient<IWritableOptions<T>>(provider =>
        {
            // The explicit cast throws InvalidCastException if the registered IConfiguration is
            // not an IConfigurationRoot.
            IConfigurationRoot configuration = (IConfigurationRoot)provider.GetService<IConfiguration>()!;
            IHostEnvironment environment = provider.GetService<IHostEnvironment>()!;
            IOptionsMonitor<T> options = provider.GetService<IOptionsMonitor<T>>()!;
            return new WritableOptions<T>(environment, options, configuration, section.Key, file);
        });
    }
}

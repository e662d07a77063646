using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sakura.Core.Common;

namespace Sakura.Utils.Extensions;

/// <summary>
/// Options whose section can be changed at run time: Update rewrites the section in the content
/// root's settings file and reloads the configuration, so the monitor sees the new values.
/// </summary>
public class WritableOptions<T> : IWritableOptions<T> where T : class, new()
{
    private static readonly object FileLock = new();

    private readonly IHostEnvironment _environment;
    private readonly IOptionsMonitor<T> _options;
    private readonly IConfigurationRoot _configuration;
    private readonly string _section;
    private readonly string _file;

    public WritableOptions(IHostEnvironment environment, IOptionsMonitor<T> options, IConfigurationRoot configuration,
        string section, string file)
    {
        _environment = environment;
        _options = options;
        _configuration = configuration;
        _section = section;
        _file = file;
    }

    public T Value => _options.CurrentValue;

    public void Update(Action<T> applyChanges)
    {
        lock (FileLock)
        {
            var path = Path.Combine(_environment.ContentRootPath, _file);
            var root = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();

            var sectionObject = root[_section]?.ToObject<T>() ?? new T();
            applyChanges(sectionObject);
            root[_section] = JObject.FromObject(sectionObject);

            File.WriteAllText(path, root.ToString(Formatting.Indented));
            _configuration.Reload();
        }
    }
}

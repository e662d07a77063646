using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Sakura.Modules.App.Enums;
using Sakura.Modules.App.Interfaces;
using Sakura.Modules.App.Models.Settings;

namespace Sakura.Modules.App.Services;

/// <summary>
/// Checks the metrology library named in MetrologySettings: the file must exist (relative paths
/// are taken from the program's folder) and its SHA-256 must be the expected hash.
/// </summary>
public class MetrologyService : IMetrologyService
{
    private readonly IOptionsMonitor<AppSettings> _options;

    public MetrologyService(IOptionsMonitor<AppSettings> options)
    {
        _options = options;
    }

    public MetrologyStateEnum GetState()
    {
        var settings = _options.CurrentValue.MetrologySettings;
        var path = Path.Combine(AppContext.BaseDirectory, settings.Library ?? string.Empty);
        if (!File.Exists(path))
        {
            return MetrologyStateEnum.LibraryNotFound;
        }

        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        return string.Equals(hash, settings.Hash, StringComparison.OrdinalIgnoreCase)
            ? MetrologyStateEnum.Ok
            : MetrologyStateEnum.LibraryIncorrectHash;
    }
}

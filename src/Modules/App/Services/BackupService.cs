using Microsoft.Extensions.Options;
using Sakura.Modules.App.Interfaces;
using Sakura.Modules.App.Managers;
using Sakura.Modules.App.Models;
using Sakura.Modules.App.Models.Settings;

namespace Sakura.Modules.App.Services;

/// <summary>
/// A backup is a pg_dump archive (custom format) of the program's database, limited to the named
/// tables when any are given, written to BackupSettings.Directory and recorded in system."DbDump".
/// </summary>
public class BackupService : IBackupService
{
    private readonly IDbDumpRepository _dbDumpRepository;
    private readonly IOptions<AppSettings> _options;
    private readonly AppManager _appManager;

    public BackupService(IDbDumpRepository dbDumpRepository, IOptions<AppSettings> options, AppManager appManager)
    {
        _dbDumpRepository = dbDumpRepository;
        _options = options;
        _appManager = appManager;
    }

    public async Task<DbDumpModel> CreateBackup(IEnumerable<string> withTable)
    {
        var tables = withTable?.ToArray() ?? [];
        var directory = Path.Combine(_appManager.PathToContentRoot, _options.Value.BackupSettings.Directory);
        Directory.CreateDirectory(directory);

        var created = DateTimeOffset.Now;
        var path = Path.Combine(directory, $"{created:yyyyMMdd-HHmmss-fff}.dump");

        await PgTool.Run("pg_dump", _options.Value.Connection,
            new[] { "-Fc", "-f", path }.Concat(tables.SelectMany(u => new[] { "-t", u })).ToArray());

        return await _dbDumpRepository.CreateAsync(new DbDumpModel { Created = created, Path = path, Tables = tables });
    }
}

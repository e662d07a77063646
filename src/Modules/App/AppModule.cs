/*
 * Registers the application-level services: license, metrology as a singleton, backups, and the
 * database-dump repository. It also starts a hosted background service for automatic backups. Dump
 * records are stored in table "DbDump" under schema "system".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Sakura.Modules.App.BackgroundServices;
using Sakura.Modules.App.Interfaces;
using Sakura.Modules.App.Models;
using Sakura.Modules.App.Repositories;
using Sakura.Modules.App.Services;

namespace Sakura.Modules.App;

public class AppModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        builder.AddScoped<ILicenseService, LicenseService>();
        builder.AddSingleton<IMetrologyService, MetrologyService>();
        builder.AddScoped<IBackupService, BackupService>();
        builder.AddScoped<IDbDumpRepository, DbDumpRepository>();
        builder.AddHostedService<AutoBackupBackgroundService>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        builder.Entity<DbDumpModel>().ToTable("DbDump", "system");
    }
}

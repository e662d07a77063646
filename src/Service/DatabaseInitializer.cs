/*
 * Seeds the application database with defaults when the application starts, and imports an initial
 * configuration. InitializeAsync runs its steps in a fixed order: the administrator user, then
 * report templates, then alarm priorities. Each of these is added only when its table has no rows,
 * and each is saved before the next check runs. Next, if an init.json file sits in the content
 * root and no entity rows exist at all, the file is passed to the configuration service and then
 * deleted. Shift synchronisation runs last, on every start. The two static helpers only build new,
 * unsaved model lists; InitializeAsync adds and saves them.
 */
using System.Text;
using AspNetCore.AsyncInitialization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Sakura.Core;
using Sakura.Modules.App.Managers;
using Sakura.Modules.Glossary.AlarmPriority.Models;
using Sakura.Modules.Configuration.Interfaces;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Resource.Enums;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Glossary.TemplateReport.Models;

namespace Sakura.Service;

/// <summary>
/// Implements IAsyncInitializer from AspNetCore.AsyncInitialization, so it can be registered as an
/// async startup step. It keeps no state between calls beyond the injected services, and every
/// seeding decision is made fresh from what the database holds at that moment.
/// </summary>
public class DatabaseInitializer : IAsyncInitializer
{
    /// <summary>
    /// Context used for every existence check and insert. Entities added to it are written only by
    /// the SaveChangesAsync calls inside InitializeAsync.
    /// </summary>
    private readonly ApplicationContext _context;
    /// <summary>
    /// Used only for the final SyncAsync call, after all seeding and the configuration import have
    /// finished.
    /// </summary>
    private readonly ShiftManager _shiftManager;
    /// <summary>
    /// Used only to read PathToContentRoot, the folder searched for init.json.
    /// </summary>
    private readonly AppManager _appManager;
    /// <summary>
    /// Receives the deserialized init.json content through Import.
    /// </summary>
    private readonly IConfigurationService _configurationService;

    /// <summary>
    /// Stores the four dependencies. No database work happens here; all of it is deferred to
    /// InitializeAsync.
    /// </summary>
    public DatabaseInitializer(
        ApplicationContext context,
        ShiftManager shiftManager,
        AppManager appManager,
        IConfigurationService configurationService)
    {
        _context = context;
        _shiftManager = shiftManager;
        _appManager = appManager;
        _configurationService = configurationService;
    }

    /// <summary>
    /// Each block checks, builds, adds and saves on its own. Because of this, rows from an earlier
    /// block are already saved if a later block throws, and on the next start only the blocks whose
    /// tables are still empty run again. Example: if the template insert fails after the user was
    /// saved, the next run skips the user and retries the templates.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The test is whether any row exists, not whether an "admin" row exists. A database
        // holding any other user skips this block entirely. If a global query filter is defined
        // for Users, rows it hides are not counted here, unlike the entity check further down,
        // which ignores filters.
        if (!_context.Users.Any())
        {
            // Password is assigned the fixed 32-character hex string exactly as written; this
            // method does not transform it. The account is given all three roles shown, and
            // Created uses the local clock with its offset.
            var user = new UserModel
            {
                Name = "admin",
                Password = "D4998114ED40587DB177EB1311C62FE5",
                IsActual = true,
                Created = DateTimeOffset.Now,
                Roles = new[]
                    { UserRole.Administrator, UserRole.Operator, UserRole.Storekeeper }
            };

            // Only marks the user for insertion; nothing reaches the database until the save
            // below.
            _context.Users.Add(user);

            // Saving here, before the template check, keeps the user row in place even if a later
            // step fails.
            await _context.SaveChangesAsync();
        }

        // This runs when the table is completely empty. Deleting some templates does not bring
        // them back; only an empty table triggers reseeding of all twelve.
        if (!_context.TemplateReports.Any())
        {
            // Returns twelve new models: ten HTML templates marked actual and two Excel templates
            // marked not actual.
            var templateReports = GetDefaultTemplateReports();
            // AddRange tracks all twelve together, so the save below writes them in one
            // SaveChangesAsync call.
            _context.TemplateReports.AddRange(templateReports);

            // Saved before alarm priorities are checked, so the templates survive a failure in a
            // later block.
            await _context.SaveChangesAsync();
        }

        // Alarm priorities are reached through the generic Set<T>() call. As with the other
        // tables, any existing row at all skips seeding of all six defaults.
        if (!_context.Set<AlarmPriorityModel>().Any())
        {
            // Six priorities with Priority values 1, 10, 20, 30, 40 and 50.
            var alarmPriorities = GetDefaultAlarmPriorities();
            // Same pattern as the templates: all six rows are added together, then saved once
            // below.
            _context.Set<AlarmPriorityModel>().AddRange(alarmPriorities);

            // After this save, every seed table has at least one row, so the blocks above do
            // nothing on later starts.
            await _context.SaveChangesAsync();
        }

        // Path.Join only puts a separator between the content root and the file name; it does not
        // check that the path exists. The File.Exists call below handles that.
        string pathToInitJson = Path.Join(_appManager.PathToContentRoot, "init.json");
        // If there is no init.json, configuration import is skipped with no error, and only shift
        // sync follows.
        if (File.Exists(pathToInitJson))
        {
            // IgnoreQueryFilters makes rows hidden by any global filter on EntityModel count as
            // well. The import therefore runs only against a database with no entity rows
            // whatsoever, not one where entities are merely filtered out. The type is named
            // relative to the Sakura namespace.
            var isExistEntities = await _context.Set<Modules.Entity.Models.EntityModel>()
                .IgnoreQueryFilters().AnyAsync();
            // When entities already exist, the file is neither read nor deleted. It stays in place
            // and is checked again on every start until the entity table is empty.
            if (!isExistEntities)
            {
                // The whole file is read into memory as text, using File.ReadAllTextAsync's
                // default encoding detection.
                var content = await File.ReadAllTextAsync(pathToInitJson);
                // The null-forgiving operator only silences the compiler. A file whose JSON is the
                // literal null yields null, and that null is passed to Import. Malformed JSON
                // makes Json.NET throw here, which stops InitializeAsync before the delete, so the
                // file stays on disk.
                var configuration = JsonConvert.DeserializeObject<ConfigurationModel>(content)!;

                // Import is awaited to completion before the file is removed. If it throws, the
                // delete below never runs, and the same file is tried again on the next start.
                await _configurationService.Import(configuration);

                // Deleting after a successful import means one init.json is applied at most once.
                // To re-import, the file has to be placed again and the entity table has to be
                // empty.
                File.Delete(pathToInitJson);
            }
        }

        // Runs on every start, whichever branches above were taken, and always after seeding and
        // import. Any configuration just imported is therefore already in the database when shifts
        // are synced.
        await _shiftManager.SyncAsync();
    }

    /// <summary>
    /// Builds a new list on each call; nothing is cached or shared. Each item calls
    /// DateTimeOffset.Now separately, so the Created values can differ by a few ticks. Every entry
    /// gets Config "{}", an empty JSON object, and IsActual true. Colours are eight-digit hex
    /// strings. Priorities 10 and 20 share one colour, and so do 40 and 50.
    /// </summary>
    private static IEnumerable<AlarmPriorityModel> GetDefaultAlarmPriorities()
    {
        return new List<AlarmPriorityModel>
        {
            new()
            {
                // Priority values go up in steps of ten starting at 1. New levels can be placed
                // between existing ones, for example 15 between 10 and 20, without renumbering.
                Priority = 1,
                Name = "Авария",
                Color = "#D0021BFF",
                IsActual = true,
                Config = "{}",
                Created = DateTimeOffset.Now
            },
            new()
            {
                Priority = 10,
                Name = "Критическое предупредительное",
                Color = "#F8E71CFF",
                IsActual = true,
                Config = "{}",
                Created = DateTimeOffset.Now
            },
            new()
            {
                Priority = 20,
                Name = "Общее предупредительное",
                Color = "#F8E71CFF",
                IsActual = true,
                Config = "{}",
                Created = DateTimeOffset.Now
            },
            new()
            {
                Priority = 30,
                Name = "Предиктив",
                Color = "#4A90E2FF",
                IsActual = true,
                Config = "{}",
                Created = DateTimeOffset.Now
            },
            new()
            {
                Priority = 40,
                Name = "Критическая диагностика",
                Color = "#F5A623FF",
                IsActual = true,
                Config = "{}",
                Created = DateTimeOffset.Now
            },
            new()
            {
                Priority = 50,
                Name = "Общая диагностика",
                Color = "#F5A623FF",
                IsActual = true,
                Config = "{}",
                Created = DateTimeOffset.Now
            }
        };
    }

    /// <summary>
    /// Builds the default report templates as new, unsaved models. The HTML templates are C#
    /// verbatim strings, so each doubled quote becomes a single quote in the stored text. Leading
    /// spaces are kept as part of the bytes. Encoding.UTF8.GetBytes stores the text without a
    /// byte-order mark. Placeholders use double-brace syntax with #each blocks and the helpers
    /// DateFormat, Round, Mul, FormatAction and FormatPayload; the renderer has to supply these
    /// helpers and data shaped to match.
    /// </summary>
    private static IEnumerable<TemplateReportModel> GetDefaultTemplateReports()
    {
        // Base64 text stored in TemplateContent through Convert.FromBase64String, as the workbook
        // ArchiveAlarm.xlsx. Any edit that leaves text which is not valid Base64 makes that call
        // throw FormatException, and the whole template seeding step fails with it.
        var excelArchiveAlarm = "UEsDBBQAAAAIAAAA4VaFmjSa7gAAAM4CAAALAAAAX3JlbHMvLnJlbHOtksFOwzAMhu97iir3Nd1ACKGmu0xIuyE0HsAkbhu1iaPEg/L2RBMSDI2yw45xfn/+YqXeTG4s3jAmS16JVVmJAr0mY32nxMv+cXkvNs2ifsYROEdSb0Mqco9PSvTM4UHKpHt0kEoK6PNNS9EB52PsZAA9QIdyXVV3Mv5kiOaEWeyMEnFnVqLYfwS8hE1tazVuSR8cej4z4lcikyF2yEpMo3ynOLwSDWWGCnneZX25y9/vlA4ZDDBITRGXIebuyBbTt44h/ZTL6ZiYE7q55nJwYvQGzbwShDBndHtNI31ITO6fFR0zX0qLWp78y+YTUEsDBBQAAAAIAAAA4VZf6eCcvAAAABwBAAAPAAAAeGwvd29ya2Jvb2sueG1sjU/LjsIwDLzzFZHvkMJhhaq2XBAS510+IDQujdrYlZ3l8feE153TjDWa8Uy1ucbRnFE0MNWwXBRgkFr2gU41HP528zUYTY68G5mwhhsqbJpZdWEZjsyDyX7SGvqUptJabXuMThc8IWWlY4ku5VNOVidB57VHTHG0q6L4sdEFgldCKd9kcNeFFrfc/kek9AoRHF3K7bUPk0JTPT/oGw25mFv/PvgyL3ng3uehYKQMmcjer8A2lf3Y7GdZcwdQSwMEFAAAAAgAAADhVrkkRCFTAQAApgQAAA0AAAB4bC9zdHlsZXMueG1s7ZQ9a8MwEIb3/gqhvVESaGmLrQyFQJcuSaGrYsu2QDoZ6RLi/vqeIidxoVDo2k73oXsf6eSzitXRWXbQIRoPJV/M5pxpqHxtoC3523Z9+8BZRAW1sh50yQcd+UreFBEHqzed1siIALHkHWL/JESsOu1UnPleA600PjiFFIZWxD5oVcckclYs5/N74ZQBLovGA0ZW+T0gHWJMyCJ+sIOylFlwIQtQTuf4WVmzCyYlRa48mUg6Y+0FtOQ5IYteIeoAawrY6G+HntoBaipjTnU/VLdBDYvl3URwMrTvzoeaLnHaQk7JwuoGSRBM2yWLvhdpEdE7cmqjWg/KJuRZMTqErbS1m3TT780X9rFhsHdrhy91yemTpe7PLh1odDMmB4k/pWX2BPv4Kyw7Nhf+v/pvqcU4QZMx/TKklyxLf27JX9NTYK8Ittsbiwa+GVBiiusLIz8BUEsDBBQAAAAIAAAA4VYSvqiHBQQAAAoLAAAYAAAAeGwvd29ya3NoZWV0cy9zaGVldDEueG1svVZNb9s4EL3vrxB0r/XhzwSyi64TtwukdVGnW2BvtEhZRChSJSk7zq/vkJRk2g4WOXT3YlPDx3kzb0gOs/fPFQv2RCoq+DxMBnEYEJ4LTPluHn5/XL2bhYHSiGPEBCfz8EhU+H7xR3YQ8kmVhOgAHHA1D0ut69soUnlJKqQGoiYcZgohK6ThU+4iVUuCsF1UsSiN40lUIcpD5+FWvsWHKAqakzuRNxXh2jmRhCEN4auS1qrz9ozf5A9LdIBUu3i8EO/cTO8vGV35q2guhRKFHuSiakO7zvImujnLs8rfEliF5FNTvwPHNSS3pYzqo40xXGTW+VcZFJRpIj8LDHUpEFME5mq0Ixuiv9d2Xj+Kr2DopqNFFrWLFxmmIKEpeyBJMQ8/JLf3qUFYwN+UHJQ3DlQpDiuIr2FIde6s8aOk+IFyAlYtm9b4TRyWgn0CIWBn+RP/EFCsM0i6KyHCB1Lo3qVG2w1hJNcE++vWjWZAsjlWW8F6B5gUqGHahAB0Qnb2PUQ8D7mRk4FLURuKJWHMpBkGucH+Bf4nozB4EaLa5IiBSEkce99f7PJLq5HzAR1FY2VpZ81h2ArxZEzGb2yKZLMw8tbIHJw2ijBAYN0TF80ySXyDWxuon7YiZrKvmHHtj7virOyegWK3WoAOPyjW5TycDabxNB4m6bgXCsryiRjRIe7hAE72C5Sjs7QFEE7pB7InDPA2IN8GBC7B6Ix/kYGqyv4afRmqlalg6zRvlBZVG5irUUkxJvxVWstZoWeIEv4pt/9KH22NQG3nJhkPplag30uZtpTpK5Rp/J9QDlvK4SuU08lgPPz9lOOWctRTpqcsO2EjV1J3HSKNFpkUh0Da8Byxq37PddpYF0E49L/sNBvZVXqQtaEzZ1ZZeWCxAut+EWfR3gTYIv68RiTniOU1Ij1H3DnEyEMMzxH314hRj4hAm16g9H8WKLWBjb3AxhcCOcTEQ0wuBHKIqYeYXgjkEDMPMbsQ6BpxcyFQ5O0m1Gixsj3Mb0GAOU1AQ5OU63VtG3xQQkeBpnzqQLtT97m0QBfsj4SQ9EVwjdgSXg1EegcInj6a5tcTkWuln5HcUSBmtkfB8W+7VjuGS92OQPmt0FDB7qu0rc98jZNkliRxOpykaTyCNYUQ+vWpqG/fTQ1doyZyQ1/gaN6Aql6Hsm29PfJJ+9lf62FgXKylZcfiwB9LwteQJWwnSSFJ+1Sah7WQWiIK/WjLUP70geMfJdX9SyGAh5HXlXNoTktRmTeXMo2Vn4l6V1M4WSa0Ts2TJRc1NdWxF4pTZWUFCDAtClCc6xWV6kTVm9cY3+9PR2SRCYzdiwJ2iDeGofPozP3YJ4PXjnvOBfKWQo2h+7sbrn/GLn4BUEsDBBQAAAAIAAAA4VbC1TGXqAAAABoBAAAjAAAAeGwvd29ya3NoZWV0cy9fcmVscy9zaGVldDEueG1sLnJlbHONj8sKwjAQRfd+RZi9SetCRJp2I0K3Uj8gJNM02DxI4uvvzUax4MLlzL1zhtN0DzuTG8ZkvONQ0woIOumVcZrDeTiud9C1q+aEs8ilkiYTEik3LnGYcg57xpKc0IpEfUBXktFHK3IZo2ZByIvQyDZVtWXxmwHtgkl6xSH2qgYyPAP+w/bjaCQevLxadPnHC6aiuBePghRRY+ZA6Xv3CWtasMCKIls4ti9QSwMEFAAAAAgAAADhVqHqf/4SAQAAsAIAABQAAAB4bC9zaGFyZWRTdHJpbmdzLnhtbJ3SPU7DMBTA8Z1TRN6JAwNCleMOfGzAUg5gJS+NpdgOeU5FVHWgDAgJMXAApHIDhkoViHIF+0YYBsSEmsqT/fzzfzEbXqsqmkCD0uiU7MUJiUBnJpd6nJLL0enuIYnQCp2LymhISQdIhnyHIdooUI0pKa2tB5RiVoISGJsadJgUplHChm0zplg3IHIsAayq6H6SHFAlpCZRZlptQzZUWy2vWjj6PeAMJWc/kQHWIgvt8ApCMwHC3cLf+nv34db+xs/9A6OWM/oN/kMvbuU+N7u6cOuwXkNjGSort9yMPbk39+4f/V0/9uznW8Hp9FhYEZ9oK213LhTMZn3cqKt7ijNAFOO+GangQm9hiuIvouHL8S9QSwMEFAAAAAgAAADhVsfNTquoAAAAKwEAABgAAAB4bC9kcmF3aW5ncy9kcmF3aW5nMS54bWydkM0OgjAQhO8+Bdm7FD0YQ/i5EJ9AH2BDF2hCt023Cr69TZC78TiZzJeZqdrVztmLghjHNZzyAjLi3mnDYw2P++14hUwissbZMdXwJoG2OVSrDuUiXchSnqVMsoYpRl8qJf1EFiV3nji5gwsWY5JhVDrgksh2VueiuCjxgVDLRBS7zYEvD/+gWTS8539q44bB9NS5/mmJ4wYJNGNMX8hkvEBTqX1o8wFQSwMEFAAAAAgAAADhVk/w+XrSAAAAJQIAABoAAAB4bC9fcmVscy93b3JrYm9vay54bWwucmVsc62RTWvDMAyG7/0VRvfFSQdjjDi9jEGv/fgBxlHi0MQ2kta1/34uG1sKZezQk9DX875I9eo0jeqIxEMMBqqiBIXBxXYIvYH97u3hGVbNot7gaCWPsB8Sq7wT2IAXSS9as/M4WS5iwpA7XaTJSk6p18m6g+1RL8vySdOcAc0VU61bA7RuK1C7c8L/sGPXDQ5fo3ufMMgNCc1yHpEz0VKPYuArLzIH9G355T3lPyId2CPKr4OfUjZ3CdVfZh7vegtvCdutUH7s/CTz8reZRa2v3t18AlBLAwQUAAAACAAAAOFWZ8AK7G0BAADcAgAAEQAAAGRvY1Byb3BzL2NvcmUueG1sfVLLTsMwELzzFZHvie2ElmKlqQSoJyohaAXiZpxta0gcy3Zff4+TNGmBitvOznj25XSyL4tgC8bKSo0RjQgKQIkql2o1Rov5NByhwDqucl5UCsboABZNsqtUaCYqA0+m0mCcBBt4I2WZ0GO0dk4zjK1YQ8lt5BXKk8vKlNx5aFZYc/HFV4BjQoa4BMdz7jiuDUPdO6KjZS56S70xRWOQCwwFlKCcxTSi+KR1YEp78UHDnClL6Q4aLko7slfvreyFu90u2iWN1PdP8dvs8aUZNZSqXpUAlKXHRpgwwB3kgTdgbbmOeU3uH+ZTlMWEDkIyDMlgTkeM3rLk+j3Fv97Xhm1cmaxmT8DHOVhhpHb+hi35I+FxwdVq4xeemU34vGgkfao+ZcGtm/mjLyXkdwfvcSHXdVQec/+OFCchuQlJPI8JG4zYYHg2UmfQVDawlfXfyyhtqva4bttuPj5BuHamHvjYSVdAm+7CPx8y+wZQSwMEFAAAAAgAAADhVgCb7AgSAQAAuwEAABAAAABkb2NQcm9wcy9hcHAueG1snZHLbsIwEEX3/YrI6pY4DxIS5BhVqrqq1C5S6C5y7DG4Smwrdin8fQ2owLojWZqXzp0Zk9VhHKI9TE4Z3aA0TlAEmhuh9LZBH+3LrEKR80wLNhgNDTqCQyv6QN4nY2HyClwUCNo1aOe9XWLs+A5G5uJQ1qEizTQyH8Jpi42UisOz4d8jaI+zJCkxHDxoAWJmr0B0IS73/r9QYfhpPrdujzbwKGlhtAPzQAm+ua3xbGjVCLQuQv4akSdrB8WZDyehr6qf4O2sgRdxFof3uFFamB/XfVZlV86ju5YubPEF3ONKLFKR1aIocp7IheC9ZHkleylYVgDkc86hrllG8L3YSXl9+QuaFnES7NzwlyP4dnb6C1BLAwQUAAAACAAAAOFW4dYAgJcAAADxAAAAEwAAAGRvY1Byb3BzL2N1c3RvbS54bWydzrEKwjAUheHdpwjZ21QHkdK0izg7VPeQ3rYBc2/ITYt9eyOC7o6HHz5O0z39Q6wQ2RFquS8rKQAtDQ4nLW/9pThJwcngYB6EoOUGLLt211wjBYjJAYssIGs5pxRqpdjO4A2XOWMuI0VvUp5xUjSOzsKZ7OIBkzpU1VHZhRP5Inw5+fHqNf1LDmTf7/jebyF7baN+Z9sXUEsDBBQAAAAIAAAA4VaaFUZEewEAAM4GAAATAAAAW0NvbnRlbnRfVHlwZXNdLnhtbL1VyU7DMBC99ysiX1HilgNCKGkPLEeoRDkjY08S03iR7W5/j520pSqhixr15MQzb5nxlo6WoormYCxXMkODpI8ikFQxLosMfUxe4ns0GvbSyUqDjXyutBkqndMPGFtagiA2URqkj+TKCOL8rymwJnRKCsC3/f4dpko6kC52gQMN0yfIyaxy0fPSTze6Ho6ixyYvSGWIaF1xSpwP4xDFrTgDlT0AnEu25y5eO0s8ss6xJdf25n8FLYs9AS5CZWG+HfGtoR1SBzzmzbfbcAbRmBj3SoRPwJ+hEpx0XE+b0rLCC2WmX0pNk8Ntb1FTec4pMEVnwkMSqw0QZksAJ6qkHhNBuDyib92qAtu1ek16QuU1wOJ6GHRsYst/uo9m5X/dXGkP2JIYYO/O+IPe+VLsch/xwQxZhLTNx+UrsiY6otu0ffckXKPx3uTYKG39nWjg/Eo3egEda08ExvHDm36r6Kkvbi2EW44BO1ebzqxT4mL5huaveC/F9fs0/AFQSwECFAMUAAAACAAAAOFWhZo0mu4AAADOAgAACwAAAAAAAAAAAAAAgAEAAAAAX3JlbHMvLnJlbHNQSwECFAMUAAAACAAAAOFWX+ngnLwAAAAcAQAADwAAAAAAAAAAAAAAgAEXAQAAeGwvd29ya2Jvb2sueG1sUEsBAhQDFAAAAAgAAADhVrkkRCFTAQAApgQAAA0AAAAAAAAAAAAAAIABAAIAAHhsL3N0eWxlcy54bWxQSwECFAMUAAAACAAAAOFWEr6ohwUEAAAKCwAAGAAAAAAAAAAAAAAAgAF+AwAAeGwvd29ya3NoZWV0cy9zaGVldDEueG1sUEsBAhQDFAAAAAgAAADhVsLVMZeoAAAAGgEAACMAAAAAAAAAAAAAAIABuQcAAHhsL3dvcmtzaGVldHMvX3JlbHMvc2hlZXQxLnhtbC5yZWxzUEsBAhQDFAAAAAgAAADhVqHqf/4SAQAAsAIAABQAAAAAAAAAAAAAAIABoggAAHhsL3NoYXJlZFN0cmluZ3MueG1sUEsBAhQDFAAAAAgAAADhVsfNTquoAAAAKwEAABgAAAAAAAAAAAAAAIAB5gkAAHhsL2RyYXdpbmdzL2RyYXdpbmcxLnhtbFBLAQIUAxQAAAAIAAAA4VZP8Pl60gAAACUCAAAaAAAAAAAAAAAAAACAAcQKAAB4bC9fcmVscy93b3JrYm9vay54bWwucmVsc1BLAQIUAxQAAAAIAAAA4VZnwArsbQEAANwCAAARAAAAAAAAAAAAAACAAc4LAABkb2NQcm9wcy9jb3JlLnhtbFBLAQIUAxQAAAAIAAAA4VYAm+wIEgEAALsBAAAQAAAAAAAAAAAAAACAAWoNAABkb2NQcm9wcy9hcHAueG1sUEsBAhQDFAAAAAgAAADhVuHWAICXAAAA8QAAABMAAAAAAAAAAAAAAIABqg4AAGRvY1Byb3BzL2N1c3RvbS54bWxQSwECFAMUAAAACAAAAOFWmhVGRHsBAADOBgAAEwAAAAAAAAAAAAAAgAFyDwAAW0NvbnRlbnRfVHlwZXNdLnhtbFBLBQYAAAAADAAMABcDAAAeEQAAAAA=";
        // Template for ArchiveEntitySignal. Here Data is a collection iterated directly, and each
        // item supplies EntityName, Type, Message, TimeOn and TimeOff. The times go through
        // DateFormat with an explicit pattern string.
        var htmlArchiveEntitySignal =
            @"    <!DOCTYPE html>
    <html lang=""ru"">
    <head>
      <meta charset=""UTF-8"">
      <title>Архив сигналов</title>
      <style>
        body {
          margin: 60px;
        }
        .bordered-table {
          width: 100%;
          border-collapse: collapse;
        }
        .bordered-table thead th,
        .bordered-table tbody td {
          vertical-align: middle;
          text-align: center;
          border: 1px solid #666;
          padding: 5px
        }
        @media print {
          @page {
            margin: 60px;
          }
        }
      </style>
    </head>
    <body>
      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>Сущность</th>
            <th>Тип</th>
            <th>Сообщение</th>
            <th>Включение</th>
            <th>Отключение</th>
          </tr>
        </thead>
        <tbody>
          {{#each Data}}
            <tr>
              <td>{{ EntityName }}</td>
              <td>{{ Type }}</td>
              <td>{{ Message }}</td>
              <td>{{ DateFormat TimeOn ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ DateFormat TimeOff ""HH:mm:ss dd.MM.yyy"" }}</td>
            </tr>
          {{/each}}
        </tbody>
      </table>
    </body>
    </html>";

        // Second Base64 workbook, stored as ArchiveOperation.xlsx. It is decoded the same way and
        // fails the same way if it is not valid Base64.
        var excelArchiveOperation = "UEsDBBQAAAAIAAAA4VaFmjSa7gAAAM4CAAALAAAAX3JlbHMvLnJlbHOtksFOwzAMhu97iir3Nd1ACKGmu0xIuyE0HsAkbhu1iaPEg/L2RBMSDI2yw45xfn/+YqXeTG4s3jAmS16JVVmJAr0mY32nxMv+cXkvNs2ifsYROEdSb0Mqco9PSvTM4UHKpHt0kEoK6PNNS9EB52PsZAA9QIdyXVV3Mv5kiOaEWeyMEnFnVqLYfwS8hE1tazVuSR8cej4z4lcikyF2yEpMo3ynOLwSDWWGCnneZX25y9/vlA4ZDDBITRGXIebuyBbTt44h/ZTL6ZiYE7q55nJwYvQGzbwShDBndHtNI31ITO6fFR0zX0qLWp78y+YTUEsDBBQAAAAIAAAA4VZf6eCcvAAAABwBAAAPAAAAeGwvd29ya2Jvb2sueG1sjU/LjsIwDLzzFZHvkMJhhaq2XBAS510+IDQujdrYlZ3l8feE153TjDWa8Uy1ucbRnFE0MNWwXBRgkFr2gU41HP528zUYTY68G5mwhhsqbJpZdWEZjsyDyX7SGvqUptJabXuMThc8IWWlY4ku5VNOVidB57VHTHG0q6L4sdEFgldCKd9kcNeFFrfc/kek9AoRHF3K7bUPk0JTPT/oGw25mFv/PvgyL3ng3uehYKQMmcjer8A2lf3Y7GdZcwdQSwMEFAAAAAgAAADhVtLGqfKuBAAAnDMAAA0AAAB4bC9zdHlsZXMueG1s7Vtbb9s2GH3frxCU1y2iLUe2CttFp8LDXoZiTYEB2x5oibaEUqRAMa3dXz9SlGVJJh1fkjYZKCOR+F0PD6+RmenbTY6dL4iVGSUzd3ALXAeRmCYZWc/cT/eLXyauU3JIEogpQTN3i0r37fynacm3GH1MEeKOiEDKmZtyXrzxvDJOUQ7LW1ogIjQrynLIRZGtvbJgCCaldMqxNwQg8HKYEXc+JQ/5IuelE9MHwmfupBE56vZ7IrAFI9dR4SKaCCi/IYIYxK6nNb7rGieJl+feVlz/OGn6Js8NbkHXDdwCAAym456pwWxyENFgGOoR663HoGt98/PNjQRrsB4cVktaejXx8+mKkj3/Y1cJ5tPym/MFYhFhIM1jiilz2Ho5cxcLUF1VPpgjZRZBnC1ZJoUrmGd4q8TDyjmFrBTdRcWrsqscvUy9kO9Yptq4HRAcBByC0SsNuVQqzh6Q1D0X4z8w9ZHGftZKVjfZtzOMm77tu0ownxaQc8TIQhSc+vl+W4jRQcRMp8JUdo9YrxncDoZ3pzuUFGeJRLGO2hV/X10yzLKriCL5U8VvxWyyVTdRyyVliZjH2/VUIifJ4JoSiD8VM3cFcYncRvSefiU74XyK0YqLNCxbp/LOaSHRUM5pLh52PhKIinxZBqdaO0S3S8Xcv0vXF4rcfZEC0pd+b1SPMVI/iAaJEcYfpf9fq6ZVhkCk26wOlzVSFeSkLlqzflSR6gIsCrxdUBmkGq9K8Gtl0hG9w9ma5Khn+IFRjmJerfKVeD6FO0MnpSz7JkLLIbSuV1W5KeBZLEWqvq7D0Yb/STlUUQSmrwwW90LY0JuRpEosdGXKMvL5ni6yRi1oKhoYDqbxZ5TsQKZZIlxblt5m1WMK7HkaXMpTjbNPVFvcZmrXQV4PmKEFYwBz8diyYCwYC8aCsWAuATPyX9JKORq8KDSjF4Vm+JLQhD8YjNfevqvN/JPs4zerQ+htQFdif22b+vpFnaXtXNoCS9sltI0tbZfQNrG0XUJba0kY7Wkbtmkb6Gm79h3Pc3CmUn2/5cBSdvbgtJQ92cAcWspMGw7by86m7M5Sdu7+zFJ29vRvKbtm+gdPSdn/bzMbPv43gCWtR9r4hHexlrQj62ZgSTt/5bSkXbB2WtJOndMG9mXQSbR59ZcGraNAzRcIgduSOvKo28z9Q57QxC3mlg8Z5hlRJe/QIaJ5Dnf2g7uOg290cP4G/zZOQccp0Do9MIZIvG18xh2f0TGfTq5Jx2+s8/uAWCzaoHEJOy7qkN2ezPk02bS+k3Gr8vXn7/TH7KrQV8TfH2zsne9T1yOJ5e+yPiop7rKrblAS1UURyZCrr9knO9SYfACQP3qN1JnymBCYfKRcr5kY6wPAxKiROn00k8/E6CPlek0E5MeUR+8Tiktf0zD0/SAwMaqOgR4giEy8BQEApmgmbNJDn2c/Qk7n2tza5h5yvB+Y2vRYDzHV1NwTJafncb0/pquraRjqW9uUR+n0eUx9R+l0Gtmn9D6+H0X6PDK/aQSbNWFo0si+qO+jQWBgJ5AfffuYRonvh6FeI330CHzfpJGj0awxIZAYTBq/Wpe93vzt7eZ1b/9/NfP/AFBLAwQUAAAACAAAAOFWGyMNlcMEAACnEAAAGAAAAHhsL3dvcmtzaGVldHMvc2hlZXQxLnhtbL1YXXObOhB9v7+C4b3G4O+M7U7rxEla56Zzk7YzfZNBGE0AcSXZTvLru/oABGYyeaj7EsPqsGf37CKxmX98zlLngBknNF+4fq/vOjgPaUTy3cL9/rj+MHUdLlAeoZTmeOG+YO5+XP4zP1L2xBOMhQMOcr5wEyGKC8/jYYIzxHu0wDmsxJRlSMAt23m8YBhF6qEs9YJ+f+xliOSu9nDB3uODxjEJ8SUN9xnOhXbCcIoEhM8TUvDS23P0Ln8RQ0dItYzHCvFSr1T+/OGJv4yEjHIai15IMxPaaZYzb9bIMwvfE1iG2NO++ACOC0huS1IiXlSM7nKunH9jTkxSgdkdjaAuMUo5hrUC7fADFt8LtS4e6TcwlMvecu6Zh5fziICEsuwOw/HC/eRf3PkzCVGIHwQfuXXt8IQe1xDgPkW89KeM14xEG5JjsAq2N8b/6HFF0xtQAlrLXviFQbLSwMgugRA3OBaVS4G2DzjFocCR/dz9XqRA8vCSbWlaOYhwjPapkCEAHWWl/QARL9xc6pmCS1pIihVOU5mn64QSewv+x0PXeaU0ewhRCir5/b51/696vG2Vem7QC90rWcyqfBu2lD5Jk/Tbl1VSWUh9CyTfHBOF6yCwHnAdTX2vH3X4/6YidcGkY/u6LM1atQzU2igBKvwkkUgW7rQ3Gc9GAz8YVTJBUW6wlByiHvTgxX6FYpQWIz/VOm/wAaeAV/HYNiDQ6XkN/uUcNOXqr1Q3RQWX9TNOwz0XNDOB6QolJIpw3kmrODP0DFHCL8nVLxcvskJSa+0m6PcmSqA/SxkYyqCi9M9NOTCUg7+X5dhQDjso/VFvcAbKiaGcVJRBneXoLFlODeW0i/I8wvp9wzmrOAdn5yx71q/fk+HZScuu9QfdmQ717qW3BX2iIoGWc0aPDlNvlabWO0jFJreiADan0UkcGv7GdqWCO8kQEpd8cqOFYwPcwsMcrIdlf+4dZIQG8VkjxhbCbyJWpz6CJuLyFDFoIq40YmIhhk3EWiOmFmLURFxrxMxCjJuIG42Q3VhBJk3IrYH4FmTahHzpgMyakK8GEtiqtYTddGFa0t51UPm1uB50TdU6wRuto8+1P9s5gQ5tYIfWqupngxnamFZdV12YVmUvDcZuIL9V26suTKu46y5Mq7rXBtNo+FZ5bzowQau8twZjt3TQKu+XLkzr3flqMHbjBy2dN12Yls53XVyj7lby39qGztBLa9/0ufrQboYy+8ttLQlboXjWPo32gq7VgFHPB4H87qsXYNpgJBf3hZq+nAS+9mFiqqeDXT0ZtC0wolTHDWXkleYCpSsY6TCzDieYSwUJTxc8PefcIbYjQJyq+QHOOTNRmGv44FZX8BJsqQCpyrtEjSXybuT7U9/vB4NxEPSH8ExMqehe8qrZal/AF32B2QN5xfqgt6YHNXOZ49Q3t9VHt+tIF/dMsUf0mD8mOL+HLKFujECSao5duAVlgiECs8I2ReHTpzz6mRBRjXEOTK3WxBTC5LCimRyIuRx68oaolwWBk1mGVqpZW0JaEFkddVRrVdZKACcicQyK52JNGK+pKvN9FF0d6l5czmkU6WkPOsS6hkvtUZura5sMRlE9azvsgkCNYTLT3w7V/xiWvwFQSwMEFAAAAAgAAADhVsLVMZeoAAAAGgEAACMAAAB4bC93b3Jrc2hlZXRzL19yZWxzL3NoZWV0MS54bWwucmVsc42PywrCMBBF935FmL1J60JEmnYjQrdSPyAk0zTYPEji6+/NRrHgwuXMvXOG03QPO5MbxmS841DTCgg66ZVxmsN5OK530LWr5oSzyKWSJhMSKTcucZhyDnvGkpzQikR9QFeS0UcrchmjZkHIi9DINlW1ZfGbAe2CSXrFIfaqBjI8A/7D9uNoJB68vFp0+ccLpqK4F4+CFFFj5kDpe/cJa1qwwIoiWzi2L1BLAwQUAAAACAAAAOFWKJhqYdcBAABuBwAAFAAAAHhsL3NoYXJlZFN0cmluZ3MueG1srZXfatRAFMbvfYphruqFO2svipQkRVy9s164ej/ujt1AMolzJqWlFHSFCtarIgiFIu0TxD+Ly3ZboU9w5o08k+KiIBqTJTDJJPP9zne+CUmwsZMmbFsZiDMd8tudLmdKD7JhrLdC/qT/4NYdzsBKPZRJplXIdxXwjehGAGAZSTWEfGRtvi4EDEYqldDJcqXpyfPMpNLS1GwJyI2SQxgpZdNErHa7ayKVseZskBXahnx1jbNCxy8KdW9xIwogjoKqyDrkckC1iQLKbCse4Rl+wONA2CgQftnflp5g6d5gied4yfCiupjiZyzrqY/xkkQTd9BA+5603+ouPnKH+JUqXJDNFTy/2UQ1wy81dacUycSNaZzijJHPT+4tTnCOZdVnNSxSq2/nn9jZIk4PZY2oRHOv6Dj8o1WfwXK4v3r9D+pHb8SN/ZYQbOzeXcsFzq9qM86q0L5T8Zdkauxe+zNbuSrxtC7ihNzPPcBvw0/SAXU6rQfY2+tJK8WjXBlp6eMAnbugN2Wq9vcb6h9baWw/bkG4r4et9L0MmoufZknRovZDCdAuumsD1RdSmTYZLgdUefJdLcHRMjA9pSG2u431fZVWk8K0eEF3qAMtk80iffZ7K4J+mNEPUEsDBBQAAAAIAAAA4VbHzU6rqAAAACsBAAAYAAAAeGwvZHJhd2luZ3MvZHJhd2luZzEueG1snZDNDoIwEITvPgXZuxQ9GEP4uRCfQB9gQxdoQrdNtwq+vU2Qu/E4mcyXmana1c7Zi4IYxzWc8gIy4t5pw2MNj/vteIVMIrLG2THV8CaBtjlUqw7lIl3IUp6lTLKGKUZfKiX9RBYld544uYMLFmOSYVQ64JLIdlbnorgo8YFQy0QUu82BLw//oFk0vOd/auOGwfTUuf5pieMGCTRjTF/IZLxAU6l9aPMBUEsDBBQAAAAIAAAA4VZP8Pl60gAAACUCAAAaAAAAeGwvX3JlbHMvd29ya2Jvb2sueG1sLnJlbHOtkU1rwzAMhu/9FUb3xUkHY4w4vYxBr/34AcZR4tDENpLWtf9+LhtbCmXs0JPQ1/O+SPXqNI3qiMRDDAaqogSFwcV2CL2B/e7t4RlWzaLe4Gglj7AfEqu8E9iAF0kvWrPzOFkuYsKQO12kyUpOqdfJuoPtUS/L8knTnAHNFVOtWwO0bitQu3PC/7Bj1w0OX6N7nzDIDQnNch6RM9FSj2LgKy8yB/Rt+eU95T8iHdgjyq+Dn1I2dwnVX2Ye73oLbwnbrVB+7Pwk8/K3mUWtr97dfAJQSwMEFAAAAAgAAADhViU8PxNsAQAA3AIAABEAAABkb2NQcm9wcy9jb3JlLnhtbH1Sy07DMBC88xWR74nthBZqtakEqCcqIWgF4macbWpIHMt2X3+PkzRpgYrbzs549uXxdF8WwRaMlZWaIBoRFIASVSZVPkHLxSy8RYF1XGW8qBRM0AEsmqZXY6GZqAw8mUqDcRJs4I2UZUJP0No5zTC2Yg0lt5FXKE+uKlNy56HJsebii+eAY0KGuATHM+44rg1D3Tuio2Umeku9MUVjkAkMBZSgnMU0ovikdWBKe/FBw5wpS+kOGi5KO7JX763shbvdLtoljdT3T/Hb/PGlGTWUql6VAJSOj40wYYA7yAJvwNpyHfOa3D8sZiiNCR2EZBiSwYLeMjpiyfX7GP96Xxu2cWXSmj0BH2dghZHa+Ru25I+ExwVX+cYvPDWb8HnZSPpUfcqCWzf3R19JyO4O3uNCruuoPOb+HSlOQnITErqICUtiRunZSJ1BU9nAVtZ/L01GTdUe123bzccnCNfO1AMfO+kKaNNd+OdDpt9QSwMEFAAAAAgAAADhVq2zLbESAQAAvAEAABAAAABkb2NQcm9wcy9hcHAueG1snZFNawMhEIbv/RWL9Jp1vz+CayiUngrtYZv0FoyOiWVXZbVp8u9rEprkXEFw5h2ed2Yki8M4RHuYnDK6Q2mcoAg0N0LpbYc++pdZgyLnmRZsMBo6dASHFvSBvE/GwuQVuCgQtOvQzns7x9jxHYzMxUHWQZFmGpkP4bTFRkrF4dnw7xG0x1mSVBgOHrQAMbNXILoQ53v/X6gw/NSfW/ZHG3iU9DDagXmgBN+evfFs6NUINC/aIFxD8mTtoDjzYSf0VW0meDub4DrO4nAfV0oL8+PWn021rorormQdxvgC7nEj6lRkrSjLnCeyFnwjWd7IjRQsKwHygnNoW5YRfG92cl5ePoOmZZyEcy74yxF82zv9BVBLAwQUAAAACAAAAOFW4dYAgJcAAADxAAAAEwAAAGRvY1Byb3BzL2N1c3RvbS54bWydzrEKwjAUheHdpwjZ21QHkdK0izg7VPeQ3rYBc2/ITYt9eyOC7o6HHz5O0z39Q6wQ2RFquS8rKQAtDQ4nLW/9pThJwcngYB6EoOUGLLt211wjBYjJAYssIGs5pxRqpdjO4A2XOWMuI0VvUp5xUjSOzsKZ7OIBkzpU1VHZhRP5Inw5+fHqNf1LDmTf7/jebyF7baN+Z9sXUEsDBBQAAAAIAAAA4VaaFUZEewEAAM4GAAATAAAAW0NvbnRlbnRfVHlwZXNdLnhtbL1VyU7DMBC99ysiX1HilgNCKGkPLEeoRDkjY08S03iR7W5/j520pSqhixr15MQzb5nxlo6WoormYCxXMkODpI8ikFQxLosMfUxe4ns0GvbSyUqDjXyutBkqndMPGFtagiA2URqkj+TKCOL8rymwJnRKCsC3/f4dpko6kC52gQMN0yfIyaxy0fPSTze6Ho6ixyYvSGWIaF1xSpwP4xDFrTgDlT0AnEu25y5eO0s8ss6xJdf25n8FLYs9AS5CZWG+HfGtoR1SBzzmzbfbcAbRmBj3SoRPwJ+hEpx0XE+b0rLCC2WmX0pNk8Ntb1FTec4pMEVnwkMSqw0QZksAJ6qkHhNBuDyib92qAtu1ek16QuU1wOJ6GHRsYst/uo9m5X/dXGkP2JIYYO/O+IPe+VLsch/xwQxZhLTNx+UrsiY6otu0ffckXKPx3uTYKG39nWjg/Eo3egEda08ExvHDm36r6Kkvbi2EW44BO1ebzqxT4mL5huaveC/F9fs0/AFQSwECFAMUAAAACAAAAOFWhZo0mu4AAADOAgAACwAAAAAAAAAAAAAAgAEAAAAAX3JlbHMvLnJlbHNQSwECFAMUAAAACAAAAOFWX+ngnLwAAAAcAQAADwAAAAAAAAAAAAAAgAEXAQAAeGwvd29ya2Jvb2sueG1sUEsBAhQDFAAAAAgAAADhVtLGqfKuBAAAnDMAAA0AAAAAAAAAAAAAAIABAAIAAHhsL3N0eWxlcy54bWxQSwECFAMUAAAACAAAAOFWGyMNlcMEAACnEAAAGAAAAAAAAAAAAAAAgAHZBgAAeGwvd29ya3NoZWV0cy9zaGVldDEueG1sUEsBAhQDFAAAAAgAAADhVsLVMZeoAAAAGgEAACMAAAAAAAAAAAAAAIAB0gsAAHhsL3dvcmtzaGVldHMvX3JlbHMvc2hlZXQxLnhtbC5yZWxzUEsBAhQDFAAAAAgAAADhViiYamHXAQAAbgcAABQAAAAAAAAAAAAAAIABuwwAAHhsL3NoYXJlZFN0cmluZ3MueG1sUEsBAhQDFAAAAAgAAADhVsfNTquoAAAAKwEAABgAAAAAAAAAAAAAAIABxA4AAHhsL2RyYXdpbmdzL2RyYXdpbmcxLnhtbFBLAQIUAxQAAAAIAAAA4VZP8Pl60gAAACUCAAAaAAAAAAAAAAAAAACAAaIPAAB4bC9fcmVscy93b3JrYm9vay54bWwucmVsc1BLAQIUAxQAAAAIAAAA4VYlPD8TbAEAANwCAAARAAAAAAAAAAAAAACAAawQAABkb2NQcm9wcy9jb3JlLnhtbFBLAQIUAxQAAAAIAAAA4Vatsy2xEgEAALwBAAAQAAAAAAAAAAAAAACAAUcSAABkb2NQcm9wcy9hcHAueG1sUEsBAhQDFAAAAAgAAADhVuHWAICXAAAA8QAAABMAAAAAAAAAAAAAAIABhxMAAGRvY1Byb3BzL2N1c3RvbS54bWxQSwECFAMUAAAACAAAAOFWmhVGRHsBAADOBgAAEwAAAAAAAAAAAAAAgAFPFAAAW0NvbnRlbnRfVHlwZXNdLnhtbFBLBQYAAAAADAAMABcDAAD7FQAAAAA=";
        // Template for ArchiveOperation. Here Data is an object: TotalVolume and TotalMass give
        // the header totals, and Data.Operations holds the rows. Volume counters pass through Mul
        // by 1000 before Round, while mass counters are rounded as they are; a start volume
        // counter of 12.5 is shown as the rounding of 12500. Density and temperature pass 1 as
        // Round's second argument.
        var htmlArchiveOperation =
            @"    <!DOCTYPE html>
    <html lang=""ru"">
    <head>
      <meta charset=""UTF-8"">
      <title>Архив операций</title>
      <style>
        body {
          margin: 60px;
        }
        .bordered-table {
          width: 100%;
          border-collapse: collapse;
        }
        .bordered-table thead th,
        .bordered-table tbody td {
          vertical-align: middle;
          text-align: center;
          border: 1px solid #666;
          padding: 5px
        }
        @media print {
          @page {
            margin: 60px;
          }
        }
      </style>
    </head>
    <body>
    <p> Суммарный объем(л): <b> {{ Round  Data.TotalVolume }} </b></p>
    <p> Суммарная масса(кг): <b> {{ Round  Data.TotalMass }} </b></p>

      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>ТЗК</th>
            <th>Начало налива</th>
            <th>Конец налива</th>
            <th>Задание</th>
            <th>Выдано (л)</th>
            <th>Выдано (кг)</th>
            <th>Счетчик объема на начало (л)</th>
            <th>Счетчик объема на конец (л)</th>
            <th>Счетчик массы на начало (кг)</th>
            <th>Счетчик массы на конец (кг)</th>
            <th>Плотность (кг/м³)</th>
            <th>Температура (°С)</th>
          </tr>
        </thead>
        <tbody>
          {{#each Data.Operations}}
            <tr>
              <td>{{ AsnName }}</td>
              <td>{{ DateFormat StartTime ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ DateFormat EndTime ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ Dose }}</td>
              <td>{{ Round Volume }}</td>
              <td>{{ Round Mass }}</td>
              <td>{{ Round (Mul StartVolumeCounter 1000) }}</td>
              <td>{{ Round (Mul EndVolumeCounter 1000) }}</td>
              <td>{{ Round StartMassCounter }}</td>
              <td>{{ Round EndMassCounter }}</td>
              <td>{{ Round Density 1 }}</td>
              <td>{{ Round Temperature 1 }}</td>
            </tr>
          {{/each}}
        </tbody>
      </table>
    </body>
    </html>";

        // Template for Shift. Its heading reads three name parts from Data.Shift.User and formats
        // Data.Shift.StartTime and EndTime. The operations table has the same cells as the
        // operation archive, but density and temperature come before the counters. A second table
        // lists Data.Events through FormatAction, Time and FormatPayload. This template has no
        // print media block.
        var htmlShift =
            @"    <!DOCTYPE html>
    <html lang=""ru"">
    <head>
      <meta charset=""UTF-8"">
      <title>Отчет по смене</title>
      <style>
        body {
          margin: 60px;
        }
        .bordered-table {
          width: 100%;
          border-collapse: collapse;
        }
        .bordered-table thead th,
        .bordered-table tbody td {
          vertical-align: middle;
          text-align: center;
          border: 1px solid #666;
          padding: 5px
        }
      </style>
    </head>
    <body>
      <h2>Отчет по смене <b>{{ Data.Shift.User.LastName }} {{ Data.Shift.User.Name }} {{ Data.Shift.User.SecondName }} </b> от {{ DateFormat Data.Shift.StartTime ""HH:mm:ss dd.MM.yyy"" }} - {{ DateFormat Data.Shift.EndTime ""HH:mm:ss dd.MM.yyy"" }}</h2>

    <p> Суммарный объем(л): <b> {{ Round Data.TotalVolume }} </b></p>
    <p> Суммарная масса(кг): <b> {{ Round Data.TotalMass }} </b></p>

      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>ТЗК</th>
            <th>Время начала</th>
            <th>Время окончания</th>
            <th>Задание</th>
            <th>Объем (л)</th>
            <th>Масса (кг)</th>
            <th>Плотность (кг/м³)</th>
            <th>Температура (°C)</th>
            <th>Счетчик объема на начало (л)</th>
            <th>Счетчик объема на конец (л)</th>
            <th>Счетчик массы на начало (кг)</th>
            <th>Счетчик массы на конец (кг)</th>
          </tr>
        </thead>
        <tbody>
          {{#each Data.Operations}}
            <tr>
              <td>{{ AsnName }}</td>
              <td>{{ DateFormat StartTime ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ DateFormat EndTime ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ Dose }}</td>
              <td>{{ Round Volume }}</td>
              <td>{{ Round Mass }}</td>
              <td>{{ Round Density 1 }}</td>
              <td>{{ Round Temperature 1 }}</td>
              <td>{{ Round (Mul StartVolumeCounter 1000) }}</td>
              <td>{{ Round (Mul EndVolumeCounter 1000) }}</td>
              <td>{{ Round StartMassCounter }}</td>
              <td>{{ Round EndMassCounter }}</td>
            </tr>
          {{/each}}
        </tbody>
      </table>
      
      <br /><br />
      <p>Оп</p>
      
      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>Тип</th>
            <th>Время</th>
            <th>Описание</th>
          </tr>
        </thead>
        <tbody>
        {{#each Data.Events}}
          <tr>
            <td>{{ FormatAction }}</td>
            <td>{{ DateFormat Time ""HH:mm:ss dd.MM.yyy"" }}</td>
            <td>{{ FormatPayload }}</td>
          </tr>
        {{/each}}
        </tbody>
      </table>
    </body>
    </html>";

        // Template for ArchiveEvent. Data is iterated directly, and each item supplies UserName,
        // Time, FormatAction and FormatPayload. This is the only template here that puts
        // FormatPayload in triple braces.
        var htmlArchiveEvent =
            @"    <!DOCTYPE html>
    <html lang=""ru"">
    <head>
      <meta charset=""UTF-8"">
      <title>Архив системного журнала</title>
      <style>
        body {
          margin: 60px;
        }
        .bordered-table {
          width: 100%;
          border-collapse: collapse;
        }
        .bordered-table thead th,
        .bordered-table tbody td {
          vertical-align: middle;
          text-align: center;
          border: 1px solid #666;
          padding: 5px
        }
        @media print {
          @page {
            margin: 60px;
          }
        }
      </style>
    </head>
    <body>
      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>Тип</th>
            <th>Пользователь</th>
            <th>Время</th>
            <th>Описание</th>
          </tr>
        </thead>
        <tbody>
          {{#each Data}}
            <tr>
              <td>{{ FormatAction }}</td>
              <td>{{ UserName }}</td>
              <td>{{ DateFormat Time ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{{ FormatPayload }}}</td>
            </tr>
          {{/each}}
        </tbody>
      </table>
    </body>
    </html>";
        // Template for ArchiveDocument. Data is iterated directly, and each row shows
        // OperatorName, Number, CreatedAt and ClosedAt, with both dates formatted by DateFormat.
        var htmlArchiveDocument =
            @"    <!DOCTYPE html>
    <html lang=""ru"">
    <head>
      <meta charset=""UTF-8"">
      <title>Архив документов</title>
      <style>
        body {
          margin: 60px;
        }
        .bordered-table {
          width: 100%;
          border-collapse: collapse;
        }
        .bordered-table thead th,
        .bordered-table tbody td {
          vertical-align: middle;
          text-align: center;
          border: 1px solid #666;
          padding: 5px
        }
        @media print {
          @page {
            margin: 60px;
          }
        }
      </style>
    </head>
    <body>
      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>Оператор</th>
            <th>Номер</th>
            <th>Создан</th>
            <th>Закрыт</th>
          </tr>
        </thead>
        <tbody>
          {{#each Data}}
            <tr>
              <td>{{ OperatorName}}</td>
              <td>{{ Number }}</td>
              <td>{{ DateFormat CreatedAt ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ DateFormat ClosedAt ""HH:mm:ss dd.MM.yyy"" }}</td>
            </tr>
          {{/each}}
        </tbody>
      </table>
    </body>
    </html>";
        // Template for a single Document. The heading reads Data.Document.Number, CreatedAt and
        // ClosedAt. The rows come from Data.Operations, using the same cells and counter scaling
        // as the shift template. There is no totals paragraph and no print media block.
        var htmlDocument =
            @"    <!DOCTYPE html>
    <html lang=""ru"">
    <head>
      <meta charset=""UTF-8"">
      <title>Документ</title>
      <style>
        body {
          margin: 60px;
        }
        .bordered-table {
          width: 100%;
          border-collapse: collapse;
        }
        .bordered-table thead th,
        .bordered-table tbody td {
          vertical-align: middle;
          text-align: center;
          border: 1px solid #666;
          padding: 5px
        }
      </style>
    </head>
    <body>
      <h2>Документ <b>{{ Data.Document.Number}} </b> от {{ DateFormat Data.Document.CreatedAt ""HH:mm:ss dd.MM.yyy"" }} - {{ DateFormat Data.Document.ClosedAt ""HH:mm:ss dd.MM.yyy"" }}</h2>
      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>ТЗК</th>
            <th>Время начала</th>
            <th>Время окончания</th>
            <th>Задание</th>
            <th>Объем (л)</th>
            <th>Масса (кг)</th>
            <th>Плотность (кг/м3)</th>
            <th>Температура (°C)</th>
            <th>Счетчик объема на начало (л)</th>
            <th>Счетчик объема на конец (л)</th>
            <th>Счетчик массы на начало (кг)</th>
            <th>Счетчик массы на конец (кг)</th>
          </tr>
        </thead>
        <tbody>
          {{#each Data.Operations}}
            <tr>
              <td>{{ AsnName }}</td>
              <td>{{ DateFormat StartTime ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ DateFormat EndTime ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ Dose }}</td>
              <td>{{ Round Volume }}</td>
              <td>{{ Round Mass }}</td>
              <td>{{ Round Density 1 }}</td>
              <td>{{ Round Temperature 1 }}</td>
              <td>{{ Round (Mul StartVolumeCounter 1000) }}</td>
              <td>{{ Round (Mul EndVolumeCounter 1000) }}</td>
              <td>{{ Round StartMassCounter }}</td>
              <td>{{ Round EndMassCounter }}</td>
            </tr>
          {{/each}}
        </tbody>
      </table>
    </body>
    </html>";
        // Template for ArchiveShift. Data is iterated directly, and each row shows UserName,
        // StartTime and EndTime.
        var htmlArchiveShift =
            @"    <!DOCTYPE html>
    <html lang=""ru"">
    <head>
      <meta charset=""UTF-8"">
      <title>Архив смен</title>
      <style>
        body {
          margin: 60px;
        }
        .bordered-table {
          width: 100%;
          border-collapse: collapse;
        }
        .bordered-table thead th,
        .bordered-table tbody td {
          vertical-align: middle;
          text-align: center;
          border: 1px solid #666;
          padding: 5px
        }
        @media print {
          @page {
            margin: 60px;
          }
        }
      </style>
    </head>
    <body>
      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>Оператор</th>
            <th>Начало смены</th>
            <th>Конец смены</th>
          </tr>
        </thead>
        <tbody>
          {{#each Data}}
            <tr>
              <td>{{ UserName}}</td>
              <td>{{ DateFormat StartTime ""HH:mm:ss dd.MM.yyy"" }}</td>
              <td>{{ DateFormat EndTime ""HH:mm:ss dd.MM.yyy"" }}</td>
            </tr>
          {{/each}}
        </tbody>
      </table>
    </body>
    </html>";
        // Template for ArchiveAlarm, indented further than the others; the extra spaces are stored
        // as part of the bytes. Each row shows the alarm's Id, three formatted times,
        // acknowledgement user and comment, entity, description, instruction, value and limit. The
        // priority cell prints PriorityName followed by the number in parentheses, so an alarm at
        // the seeded priority 10 shows that level's name then (10).
        var htmlArchiveAlarm =
            @"        <!DOCTYPE html>
        <html lang=""ru"">
        <head>
          <meta charset=""UTF-8"">
          <title>Архив событий</title>
          <style>
            body {
              margin: 60px;
            }
            .bordered-table {
              width: 100%;
              border-collapse: collapse;
            }
            .bordered-table thead th,
            .bordered-table tbody td {
              vertical-align: middle;
              text-align: center;
              border: 1px solid #666;
              padding: 5px
            }
            @media print {
              @page {
                margin: 60px;
              }
            }
          </style>
        </head>
        <body>
          <table class=""bordered-table"">
            <thead>
              <tr>
                <th>№</th>
                <th>Включено</th>
                <th>Отключено</th>
                <th>Подтверждено</th>
                <th>Подтвердил</th>
                <th>Комментарий</th>
                <th>Объект</th>
                <th>Описание</th>
                <th>Приоритет</th>
                <th>№ инструкции</th>
                <th>Значение</th>
                <th>Ограничение</th>
              </tr>
            </thead>
            <tbody>
              {{#each Data}}
                <tr>
                  <td>{{ Id }}</td>
                  <td>{{ DateFormat TimeOn ""HH:mm:ss dd.MM.yyy"" }}</td>
                  <td>{{ DateFormat TimeOff ""HH:mm:ss dd.MM.yyy"" }}</td>
                  <td>{{ DateFormat TimeAck ""HH:mm:ss dd.MM.yyy"" }}</td>
                  <td>{{ AckUserName }}</td>
                  <td>{{ AckComment }}</td>
                  <td>{{ EntityName }}</td>
                  <td>{{ Description }}</td>
                  <td>{{ PriorityName }} ({{ Priority}})</td>
                  <td>{{ InstructionName }}</td>
                  <td>{{ Value }}</td>
                  <td>{{ ValueLimit }}</td>
                </tr>
              {{/each}}
            </tbody>
          </table>
        </body>
        </html>";
        // Template for ArchiveTrend. Data is iterated directly, and inside each item Data.1 and
        // Data.2 read keys 1 and 2 of that item's own Data member. The embedded HTML comment says
        // the measurement number can be looked up in the trend settings. Only these two keys get
        // columns; other keys do not appear unless the template is extended.
        var htmlArchiveTrend =
            @"    <!DOCTYPE html>
    <html lang=""ru"">
    <head>
      <meta charset=""UTF-8"">
      <title>Архив тренда</title>
      <style>
        body {
          margin: 60px;
        }
        .bordered-table {
          width: 100%;
          border-collapse: collapse;
        }
        .bordered-table thead th,
        .bordered-table tbody td {
          vertical-align: middle;
          text-align: center;
          border: 1px solid #666;
          padding: 5px
        }
        @media print {
          @page {
            margin: 60px;
          }
        }
      </style>
    </head>
    <body>
      <table class=""bordered-table"">
        <thead>
          <tr>
            <th>Время</th>
            <th>Измерение 1</th>
            <th>Измерение 2</th>
          </tr>
        </thead>
        <tbody>
          {{#each Data}}
            <tr>
              <td>{{ DateFormat Time ""HH:mm:ss dd.MM.yyy"" }}</td>
              <!-- Номер измерения можно посмотреть в настройках тренда -->
              <td>{{ Data.1 }}</td>
              <td>{{ Data.2 }}</td>
            </tr>
          {{/each}}
        </tbody>
      </table>
    </body>
    </html>";
        // Twelve entries. ArchiveEntitySignal and ArchiveOperation each get an Excel template with
        // IsActual false and an HTML one with IsActual true; the other eight resources get only
        // HTML. The ArchiveEntitySignal and ArchiveAlarm HTML entries share the TemplateFilename
        // ArchiveAlarm.html, so within this list only Resource tells them apart. The last entry's
        // template is written inline. It reads MeanDensity rounded with 3 and MeanTemperature with
        // 1, and it rounds volume counters without scaling them by 1000.
        return new List<TemplateReportModel>
        {
            new()
            {
                // Every entry's Name is one of two values, one for Excel and one for HTML,
                // repeated across resources. Name alone therefore never identifies a template; it
                // has to be combined with Resource.
                Name = "Базовый шаблон (excel)",
                Resource = ResourceType.ArchiveEntitySignal,
                Created = DateTimeOffset.Now,
                IsActual = false,
                TemplateFilename = "ArchiveAlarm.xlsx",
                TemplateContent = Convert.FromBase64String(excelArchiveAlarm)
            },
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveEntitySignal,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveAlarm.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlArchiveEntitySignal)
            },
            //====================операции
            new()
            {
                Name = "Базовый шаблон (excel)",
                Resource = ResourceType.ArchiveOperation,
                Created = DateTimeOffset.Now,
                IsActual = false,
                TemplateFilename = "ArchiveOperation.xlsx",
                TemplateContent = Convert.FromBase64String(excelArchiveOperation)
            },
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveOperation,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveOperation.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlArchiveOperation)
            },
            //===========смена
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.Shift,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "Shift.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlShift)
            },
            //системный журнал
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveEvent,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveEvent.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlArchiveEvent)
            },
            //документы
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveDocument,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveDocument.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlArchiveDocument)
            },
            //документ
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.Document,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "Document.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlDocument)
            },
            //смены
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveShift,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveShift.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlArchiveShift)
            },
            //события
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveAlarm,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveAlarm.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlArchiveAlarm)
            },
            //тренд
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveTrend,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveTrend.html",
                TemplateContent = Encoding.UTF8.GetBytes(htmlArchiveTrend)
            },
            //присадки
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveAdditiveOperation,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveAdditiveOperation.html",
                TemplateContent = Encoding.UTF8.GetBytes(@"        <!DOCTYPE html>
        <html lang=""ru"">
        <head>
          <meta charset=""UTF-8"">
          <title>Архив операций присадки</title>
          <style>
            body {
              margin: 60px;
            }
            .bordered-table {
              width: 100%;
              border-collapse: collapse;
            }
            .bordered-table thead th,
            .bordered-table tbody td {
              vertical-align: middle;
              text-align: center;
              border: 1px solid #666;
              padding: 5px
            }
            @media print {
              @page {
                margin: 60px;
              }
            }
          </style>
        </head>
        <body>
        <p> Суммарный объем(л): <b> {{ Round  Data.TotalVolume }} </b></p>
        <p> Суммарная масса(кг): <b> {{ Round  Data.TotalMass }} </b></p>

          <table class=""bordered-table"">
            <thead>
              <tr>
                <th>ТЗК</th>
                <th>Присадка</th>
                <th>Начало налива</th>
                <th>Конец налива</th>
                <th>Задание</th>
                <th>Выдано (л)</th>
                <th>Выдано (кг)</th>
                <th>Счетчик объема на начало (л)</th>
                <th>Счетчик объема на конец (л)</th>
                <th>Счетчик массы на начало (кг)</th>
                <th>Счетчик массы на конец (кг)</th>
                <th>Плотность (кг/м³)</th>
                <th>Температура (°С)</th>
              </tr>
            </thead>
            <tbody>
              {{#each Data.Operations}}
                <tr>
                  <td>{{ AsnName }}</td>
                  <td>{{ AdditiveAsnName }}</td>
                  <td>{{ DateFormat StartTime ""HH:mm:ss dd.MM.yyy"" }}</td>
                  <td>{{ DateFormat EndTime ""HH:mm:ss dd.MM.yyy"" }}</td>
                  <td>{{ Dose }}</td>
                  <td>{{ Round Volume }}</td>
                  <td>{{ Round Mass }}</td>
                  <td>{{ Round StartVolumeCounter }}</td>
                  <td>{{ Round EndVolumeCounter }}</td>
                  <td>{{ Round StartMassCounter }}</td>
                  <td>{{ Round EndMassCounter }}</td>
                  <td>{{ Round MeanDensity 3 }}</td>
                  <td>{{ Round MeanTemperature 1 }}</td>
                </tr>
              {{/each}}
            </tbody>
          </table>
        </body>
        </html>")
            }
        };
    }
}

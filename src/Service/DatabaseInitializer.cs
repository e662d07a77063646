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
/// As an IAsyncInitializer this runs when the host's InitAsync is called at startup. An exception
/// thrown here stops the service from starting.
/// </summary>
public class DatabaseInitializer : IAsyncInitializer
{
    private readonly ApplicationContext _context;
    private readonly ShiftManager _shiftManager;
    private readonly AppManager _appManager;
    private readonly IConfigurationService _configurationService;

    /// <summary>
    /// The same context instance is used for every seeding step and for the entity check, so
    /// earlier saves are visible to later queries.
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
    /// Each seeding block checks its own table and saves on its own, so a rerun only fills tables
    /// that are still empty. A table with even one row is never topped up with the missing
    /// defaults. If a later block throws, the earlier blocks stay committed and the next start
    /// resumes at the first empty table.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Seeds the administrator only while the user table is completely empty. Deleting other
        // users never brings this one back.
        if (!_context.Users.Any())
        {
            // The password literal is stored exactly as written; nothing here transforms it. Any
            // check against it must match this exact string. The account gets all three roles so
            // the first login can reach every area.
            var user = new UserModel
            {
                Name = "admin",
                Password = "D4745BCCD5AEA64523C798CCED420636",
                IsActual = true,
                Created = DateTimeOffset.Now,
                Roles = new[]
                    { UserRole.Administrator, UserRole.Operator, UserRole.Storekeeper }
            };

            _context.Users.Add(user);

            // This saves before the next check so the administrator is committed even if later
            // seeding throws.
            await _context.SaveChangesAsync();
        }

        // All default templates are added in one batch and saved together. If any template fails
        // to build, none are inserted.
        if (!_context.TemplateReports.Any())
        {
            var templateReports = GetDefaultTemplateReports();
            _context.TemplateReports.AddRange(templateReports);

            await _context.SaveChangesAsync();
        }

        // Alarm priorities have no DbSet property, so they are reached through Set<T>(). As with
        // the other blocks, one existing row skips all six defaults.
        if (!_context.Set<AlarmPriorityModel>().Any())
        {
            var alarmPriorities = GetDefaultAlarmPriorities();
            _context.Set<AlarmPriorityModel>().AddRange(alarmPriorities);

            await _context.SaveChangesAsync();
        }

        // The file name is fixed and resolved against the content root, not the working directory.
        string pathToInitJson = Path.Join(_appManager.PathToContentRoot, "init.json");
        if (File.Exists(pathToInitJson))
        {
            // IgnoreQueryFilters counts every entity row, including rows that global query filters
            // would hide. So if any entity row is present, even a hidden one, the database counts
            // as populated and init.json is neither imported nor deleted.
            var isExistEntities = await _context.Set<Modules.Entity.Models.EntityModel>()
                .IgnoreQueryFilters().AnyAsync();
            // The import only runs into an empty entity set. The file is never merged into an
            // existing configuration.
            if (!isExistEntities)
            {
                // The whole file is read into memory at once. It is expected to be a single
                // configuration object.
                var content = await File.ReadAllTextAsync(pathToInitJson);
                // Malformed JSON makes Newtonsoft throw and aborts startup before the delete. A
                // file holding only the JSON literal null deserializes to null despite the
                // null-forgiving operator, and that null is passed to Import.
                var configuration = JsonConvert.DeserializeObject<ConfigurationModel>(content)!;

                // Awaited before the delete below. The file must outlive a failed import so the
                // import can be retried.
                await _configurationService.Import(configuration);

                // The file is deleted only after Import completes. If reading, deserializing or
                // importing throws, the file stays and the import is tried again on the next
                // start, provided there are still no entity rows. If entities already exist, the
                // file is left on disk untouched.
                File.Delete(pathToInitJson);
            }
        }

        // This runs on every start, whatever was seeded. It comes last so shift syncing sees the
        // administrator and any configuration imported from init.json.
        await _shiftManager.SyncAsync();
    }

    /// <summary>
    /// Builds a new list on each call, with Created taken at call time. All entries start active,
    /// with an empty JSON object as Config.
    /// </summary>
    private static IEnumerable<AlarmPriorityModel> GetDefaultAlarmPriorities()
    {
        return new List<AlarmPriorityModel>
        {
            new()
            {
                // Priority values are 1, 10, 20, 30, 40 and 50, which leaves gaps for levels
                // between them. Colors are 8-digit hex with FF as the alpha byte, meaning fully
                // opaque. Some levels share a color, so color alone does not identify a priority.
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
    /// Builds a new list on each call, so Created reflects the moment of seeding. Nothing here
    /// checks for duplicate resources; the caller only seeds when the table is empty.
    /// </summary>
    private static IEnumerable<TemplateReportModel> GetDefaultTemplateReports()
    {
        // This base64 text is decoded by Convert.FromBase64String in the list below. A single
        // invalid character throws FormatException and fails the whole template seeding at
        // startup. It is stored as raw bytes under an .xlsx file name.
        var excelArchiveAlarm = "UEsDBBQACAgIAFyP4lYAAAAAAAAAAAAAAAALAAAAX3JlbHMvLnJlbHOtksFOwzAMhu97iir3Nd1ACKGmu0xIuyE0HsAkbhu1iaPEg/L2RBMSDI2yw45xfn/+YqXeTG4s3jAmS16JVVmJAr0mY32nxMv+cXkvNs2ifsYROEdSb0Mqco9PSvTM4UHKpHt0kEoK6PNNS9EB52PsZAA9QIdyXVV3Mv5kiOaEWeyMEnFnVqLYfwS8hE1tazVuSR8cej4z4lcikyF2yEpMo3ynOLwSDWWGCnneZX25y9/vlA4ZDDBITRGXIebuyBbTt44h/ZTL6ZiYE7q55nJwYvQGzbwShDBndHtNI31ITO6fFR0zX0qLWp78y+YTUEsHCIWaNJruAAAAzgIAAFBLAwQUAAgICABcj+JWAAAAAAAAAAAAAAAADwAAAHhsL3dvcmtib29rLnhtbI1TyW7bMBC99ysUwldbSxLXMSwHrhckQLogTpNjQImjiA1FCiTlpUWBXnrvt/TUz0j+qCPKchy0hx4kcmbIN2/eDEdnm0J4K9CGKxmTsBcQD2SqGJf3Mfl0vegOiGcslYwKJSEmWzDkbPxqtFb6IVHqwcP70sQkt7Yc+r5Jcyio6akSJEYypQtq0dT3vik1UGZyAFsIPwqCvl9QLkmDMNT/g6GyjKcwU2lVgLQNiAZBLbI3OS8NGY8yLuCmKcijZfmeFkh7SkVK/PGe9kftJTR9qMoFno5JRoUBLDRX6w/JZ0gtVkSFIB6jFsLT4Lg98gJCWTyJadBZO244rM1zvDYd4rnS/IuSloplqpUQMbG62mVDopan/4osa6GuaWJa5+aWS6bWMcEWbQ/2a7e95czm2MD+0eC49Z0Dv89tTAbhaUQ8S5OrWqiYnAR4LePaWJfEoVCsZAWYr7awIP+gItezdvWkE/Tx59P3px+Pvx9/1XTRf8Ewu5sVi+EVNzwRyFoPOQb0BYscagvFIOMSWN2cl5aXVdKJum9KzhkD2aogVK1WmxCJN3TuNkIWvTvspgU9o1grre+uEuxSCqzS+yaPn5m/7kw64bAz70Qj/4DC+IWF9DBjigPDERqLm6pKomZhLaKG7J1iiD3B0nfxPfGdPQNhKVLtBUEQ1iLAxl4a69bd7AuF+7/mX/BEQzPxbviJV2kek69v+lF/OuhH3WgSHnXDcH7SfXt0fNJdzBcLbPV0Nj1dfMOH4FCH+E0b/sZqfNVXkC23OIybmMw3KYiJ4+TjsebvqPntEI//AFBLBwgw3wIiXgIAACEEAABQSwMEFAAICAgAXI/iVgAAAAAAAAAAAAAAAA0AAAB4bC9zdHlsZXMueG1s7VpNj9s2EL33Vwi6N5Itr2IFttNUgYteiqDZAAXaHmiJtohQpEDRiZ1fX46ob5Objd0iu4Vk7Eqa4Zt5fBxRXHNXr085dT5hURLO1u7they50ie8YVSEZsZ7Y7qg7uDP3kc1wKN0Wa/9lO5tF9eM43zx6tXwBAfMqwBvT5qYCp3xD8dWUrx+ejPgGTGG3M9fNrfgPUemw7NfwSyt9/5a/cx6qv1MM2sE3ug9RbUszoPXKnmQR08ZcIVZJPPDH+fBZF62e+Lg9yWHUMz+oIQahc+dyg6yT/BThcfe/0z6CevaMulK3ooZn6DXAHDqb2/0/mWc5+jsEbjx+t0K4swNmM+PwmCcBt32mmkf7I5tk1F3n/4HUEsHCIxJ4SA4BAAAIiQAAFBLAwQUAAgICABcj+JWAAAAAAAAAAAAAAAAGAAAAHhsL3dvcmtzaGVldHMvc2hlZXQxLnhtbL1WTW/bOBC9768QdK/14c8EsouuE7cLpHVRp1tgb7RIWUQoUiUpO86v75CUZNoOFjl092JTw8d5M29IDrP3zxUL9kQqKvg8TAZxGBCeC0z5bh5+f1y9m4WB0ohjxAQn8/BIVPh+8Ud2EPJJlYToABxwNQ9LrevbKFJ5SSqkBqImHGYKISuk4VPuIlVLgrBdVLEojeNJVCHKQ+fhVr7FhygKmpM7kTcV4do5kYQhDeGrktaq8/aM3+QPS3SAVLt4vBDv3EzvLxld+atoLoUShR7kompDu87yJro5y7PK3xJYheRTU78DxzUkt6WM6qONMVxk1vlXGRSUaSI/Cwx1KRBTBOZqtCMbor/Xdl4/iq9g6KajRRa1ixcZpiChKXsgSTEPPyS396lBWMDflByUNw5UKQ4riK9hSHXurPGjpPiBcgJWLZvW+E0cloJ9AiFgZ/kT/xBQrDNIuishwgdS6N6lRtsNYSTXBPvr1o1mQLI5VlvBegeYFKhh2oQAdEJ29j1EPA+5kZOBS1EbiiVhzKQZBrnB/gX+J6MweBGi2uSIgUhJHHvfX+zyS6uR8wEdRWNlaWfNYdgK8WRMxm9simSzMPLWyBycNoowQGDdExfNMkl8g1sbqJ+2Imayr5hx7Y+74qzsnoFit1qADj8o1uU8nA2m8TQeJum4FwrK8okY0SHu4QBO9guUo7O0BRBO6QeyJwzwNiDfBgQuweiMf5GBqsr+Gn0ZqpWpYOs0b5QWVRuYq1FJMSb8VVrLWaFniBL+Kbf/Sh9tjUBt5yYZD6ZWoN9LmbaU6SuUafyfUA5byuErlNPJYDz8/ZTjlnLUU6anLDthI1dSdx0ijRaZFIdA2vAcsat+z3XaWBdBOPS/7DQb2VV6kLWhM2dWWXlgsQLrfhFn0d4E2CL+vEYk54jlNSI9R9w5xMhDDM8R99eIUY+IQJteoPR/Fii1gY29wMYXAjnExENMLgRyiKmHmF4I5BAzDzG7EOgacXMhUOTtJtRosbI9zG9BgDlNQEOTlOt1bRt8UEJHgaZ86kC7U/e5tEAX7I+EkPRFcI3YEl4NRHoHCJ4+mubXE5FrpZ+R3FEgZrZHwfFvu1Y7hkvdjkD5rdBQwe6rtK3PfI2TZJYkcTqcpGk8gjWFEPr1qahv300NXaMmckNf4GjegKpeh7JtvT3ySfvZX+thYFyspWXH4sAfS8LXkCVsJ0khSftUmoe1kFoiCv1oy1D+9IHjHyXV/UshgIeR15VzaE5LUZk3lzKNlZ+JeldTOFkmtE7NkyUXNTXVsReKU2VlBQgwLQpQnOsVlepE1ZvXGN/vT0dkkQmM3YsCdog3hqHz6Mz92CeD1457zgXylkKNofu7G65/xi5+AVBLBwgSvqiHBQQAAAoLAABQSwMEFAAICAgAXI/iVgAAAAAAAAAAAAAAACMAAAB4bC93b3Jrc2hlZXRzL19yZWxzL3NoZWV0MS54bWwucmVsc42PywrCMBBF935FmL1J60JEmnYjQrdSPyAk0zTYPEji6+/NRrHgwuXMvXOG03QPO5MbxmS841DTCgg66ZVxmsN5OK530LWr5oSzyKWSJhMSKTcucZhyDnvGkpzQikR9QFeS0UcrchmjZkHIi9DINlW1ZfGbAe2CSXrFIfaqBjI8A/7D9uNoJB68vFp0+ccLpqK4F4+CFFFj5kDpe/cJa1qwwIoiWzi2L1BLBwjC1TGXqAAAABoBAABQSwMEFAAICAgAXI/iVgAAAAAAAAAAAAAAABQAAAB4bC9zaGFyZWRTdHJpbmdzLnhtbJ3SPU7DMBTA8Z1TRN6JAwNCleMOfGzAUg5gJS+NpdgOeU5FVHWgDAgJMXAApHIDhkoViHIF+0YYBsSEmsqT/fzzfzEbXqsqmkCD0uiU7MUJiUBnJpd6nJLL0enuIYnQCp2LymhISQdIhnyHIdooUI0pKa2tB5RiVoISGJsadJgUplHChm0zplg3IHIsAayq6H6SHFAlpCZRZlptQzZUWy2vWjj6PeAMJWc/kQHWIgvt8ApCMwHC3cLf+nv34db+xs/9A6OWM/oN/kMvbuU+N7u6cOuwXkNjGSort9yMPbk39+4f/V0/9uznW8Hp9FhYEZ9oK213LhTMZn3cqKt7ijNAFOO+GangQm9hiuIvouHL8S9QSwcIoep//hIBAACwAgAAUEsDBBQACAgIAFyP4lYAAAAAAAAAAAAAAAAYAAAAeGwvZHJhd2luZ3MvZHJhd2luZzEueG1snZDNDoIwEITvPgXZuxQ9GEP4uRCfQB9gQxdoQrdNtwq+vU2Qu/E4mcyXmana1c7Zi4IYxzWc8gIy4t5pw2MNj/vteIVMIrLG2THV8CaBtjlUqw7lIl3IUp6lTLKGKUZfKiX9RBYld544uYMLFmOSYVQ64JLIdlbnorgo8YFQy0QUu82BLw//oFk0vOd/auOGwfTUuf5pieMGCTRjTF/IZLxAU6l9aPMBUEsHCMfNTquoAAAAKwEAAFBLAwQUAAgICABcj+JWAAAAAAAAAAAAAAAAGgAAAHhsL19yZWxzL3dvcmtib29rLnhtbC5yZWxzrZFNa8MwDIbv/RVG98VJB2OMOL2MQa/9+AHGUeLQxDaS1rX/fi4bWwpl7NCT0Nfzvkj16jSN6ojEQwwGqqIEhcHFdgi9gf3u7eEZVs2i3uBoJY+wHxKrvBPYgBdJL1qz8zhZLmLCkDtdpMlKTqnXybqD7VEvy/JJ05wBzRVTrVsDtG4rULtzwv+wY9cNDl+je58wyA0JzXIekTPRUo9i4CsvMgf0bfnlPeU/Ih3YI8qvg59SNncJ1V9mHu96C28J261Qfuz8JPPyt5lFra/e3XwCUEsHCE/w+XrSAAAAJQIAAFBLAwQUAAgICABcj+JWAAAAAAAAAAAAAAAAEQAAAGRvY1Byb3BzL2NvcmUueG1sfVLLTsMwELzzFZHvie2ElmKlqQSoJyohaAXiZpxta0gcy3Zff4+TNGmBitvOznj25XSyL4tgC8bKSo0RjQgKQIkql2o1Rov5NByhwDqucl5UCsboABZNsqtUaCYqA0+m0mCcBBt4I2WZ0GO0dk4zjK1YQ8lt5BXKk8vKlNx5aFZYc/HFV4BjQoa4BMdz7jiuDUPdO6KjZS56S70xRWOQCwwFlKCcxTSi+KR1YEp78UHDnClL6Q4aLko7slfvreyFu90u2iWN1PdP8dvs8aUZNZSqXpUAlKXHRpgwwB3kgTdgbbmOeU3uH+ZTlMWEDkIyDMlgTkeM3rLk+j3Fv97Xhm1cmaxmT8DHOVhhpHb+hi35I+FxwdVq4xeemU34vGgkfao+ZcGtm/mjLyXkdwfvcSHXdVQec/+OFCchuQlJPI8JG4zYYHg2UmfQVDawlfXfyyhtqva4bttuPj5BuHamHvjYSVdAm+7CPx8y+wZQSwcIZ8AK7G0BAADcAgAAUEsDBBQACAgIAFyP4lYAAAAAAAAAAAAAAAAQAAAAZG9jUHJvcHMvYXBwLnhtbJ2Ry27CMBBF9/2KyOqWOA8SEuQYVaq6qtQuUugucuwxuEpsK3Yp/H0NqMC6I1mal86dGZPVYRyiPUxOGd2gNE5QBJobofS2QR/ty6xCkfNMCzYYDQ06gkMr+kDeJ2Nh8gpcFAjaNWjnvV1i7PgORubiUNahIs00Mh/CaYuNlIrDs+HfI2iPsyQpMRw8aAFiZq9AdCEu9/6/UGH4aT63bo828ChpYbQD80AJvrmt8Wxo1Qi0LkL+GpEnawfFmQ8noa+qn+DtrIEXcRaH97hRWpgf131WZVfOo7uWLmzxBdzjSixSkdWiKHKeyIXgvWR5JXspWFYA5HPOoa5ZRvC92El5ffkLmhZxEuzc8Jcj+HZ2+gtQSwcIAJvsCBIBAAC7AQAAUEsDBBQACAgIAFyP4lYAAAAAAAAAAAAAAAATAAAAZG9jUHJvcHMvY3VzdG9tLnhtbJ3OsQrCMBSF4d2nCNnbVAeR0rSLODtU95DetgFzb8hNi317I4LujocfPk7TPf1DrBDZEWq5LyspAC0NDictb/2lOEnByeBgHoSg5QYsu3bXXCMFiMkBiywgazmnFGql2M7gDZc5Yy4jRW9SnnFSNI7Owpns4gGTOlTVUdmFE/kifDn58eo1/UsOZN/v+N5vIXtto35n2xdQSwcI4dYAgJcAAADxAAAAUEsDBBQACAgIAFyP4lYAAAAAAAAAAAAAAAATAAAAW0NvbnRlbnRfVHlwZXNdLnhtbL1VyU7DMBC99ysiX1HilgNCKGkPLEeoRDkjY08S03iR7W5/j520pSqhixr15MQzb5nxlo6WoormYCxXMkODpI8ikFQxLosMfUxe4ns0GvbSyUqDjXyutBkqndMPGFtagiA2URqkj+TKCOL8rymwJnRKCsC3/f4dpko6kC52gQMN0yfIyaxy0fPSTze6Ho6ixyYvSGWIaF1xSpwP4xDFrTgDlT0AnEu25y5eO0s8ss6xJdf25n8FLYs9AS5CZWG+HfGtoR1SBzzmzbfbcAbRmBj3SoRPwJ+hEpx0XE+b0rLCC2WmX0pNk8Ntb1FTec4pMEVnwkMSqw0QZksAJ6qkHhNBuDyib92qAtu1ek16QuU1wOJ6GHRsYst/uo9m5X/dXGkP2JIYYO/O+IPe+VLsch/xwQxZhLTNx+UrsiY6otu0ffckXKPx3uTYKG39nWjg/Eo3egEda08ExvHDm36r6Kkvbi2EW44BO1ebzqxT4mL5huaveC/F9fs0/AFQSwcImhVGRHsBAADOBgAAUEsBAhQAFAAICAgAXI/iVoWaNJruAAAAzgIAAAsAAAAAAAAAAAAAAAAAAAAAAF9yZWxzLy5yZWxzUEsBAhQAFAAICAgAXI/iVjDfAiJeAgAAIQQAAA8AAAAAAAAAAAAAAAAAJwEAAHhsL3dvcmtib29rLnhtbFBLAQIUABQACAgIAFyP4laMSeEgOAQAACIkAAANAAAAAAAAAAAAAAAAAMIDAAB4bC9zdHlsZXMueG1sUEsBAhQAFAAICAgAXI/iVhK+qIcFBAAACgsAABgAAAAAAAAAAAAAAAAANQgAAHhsL3dvcmtzaGVldHMvc2hlZXQxLnhtbFBLAQIUABQACAgIAFyP4lbC1TGXqAAAABoBAAAjAAAAAAAAAAAAAAAAAIAMAAB4bC93b3Jrc2hlZXRzL19yZWxzL3NoZWV0MS54bWwucmVsc1BLAQIUABQACAgIAFyP4lah6n/+EgEAALACAAAUAAAAAAAAAAAAAAAAAHkNAAB4bC9zaGFyZWRTdHJpbmdzLnhtbFBLAQIUABQACAgIAFyP4lbHzU6rqAAAACsBAAAYAAAAAAAAAAAAAAAAAM0OAAB4bC9kcmF3aW5ncy9kcmF3aW5nMS54bWxQSwECFAAUAAgICABcj+JWT/D5etIAAAAlAgAAGgAAAAAAAAAAAAAAAAC7DwAAeGwvX3JlbHMvd29ya2Jvb2sueG1sLnJlbHNQSwECFAAUAAgICABcj+JWZ8AK7G0BAADcAgAAEQAAAAAAAAAAAAAAAADVEAAAZG9jUHJvcHMvY29yZS54bWxQSwECFAAUAAgICABcj+JWAJvsCBIBAAC7AQAAEAAAAAAAAAAAAAAAAACBEgAAZG9jUHJvcHMvYXBwLnhtbFBLAQIUABQACAgIAFyP4lbh1gCAlwAAAPEAAAATAAAAAAAAAAAAAAAAANETAABkb2NQcm9wcy9jdXN0b20ueG1sUEsBAhQAFAAICAgAXI/iVpoVRkR7AQAAzgYAABMAAAAAAAAAAAAAAAAAqRQAAFtDb250ZW50X1R5cGVzXS54bWxQSwUGAAAAAAwADAAXAwAAZRYAAAAA";
        // This is a Handlebars template. DateFormat, Round and Mul are helpers that the rendering
        // side must register, or rendering fails. The date format string is passed to DateFormat
        // as given. The leading indentation of the verbatim string becomes part of the stored
        // bytes. Inside each, the field names resolve against every item of Data, which must be a
        // sequence here.
        var blank =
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

        // Decoded the same way as the spreadsheet above, so it must stay valid base64 for startup
        // to succeed.
        var excelArchiveOperation = "UEsDBBQACAgIAAaM4VYAAAAAAAAAAAAAAAALAAAAX3JlbHMvLnJlbHOtksFOwzAMhu97iir3Nd1ACKGmu0xIuyE0HsAkbhu1iaPEg/L2RBMSDI2yw45xfn/+YqXeTG4s3jAmS16JVVmJAr0mY32nxMv+cXkvNs2ifsYROEdSb0Mqco9PSvTM4UHKpHt0kEoK6PNNS9EB52PsZAA9QIdyXVV3Mv5kiOaEWeyMEnFnVqLYfwS8hE1tazVuSR8cej4z4lcikyF2yEpMo3ynOLwSDWWGCnneZX25y9/vlA4ZDDBITRGXIebuyBbTt44h/ZTL6ZiYE7q55nJwYvQGzbwShDBndHtNI31ITO6fFR0zX0qLWp78y+YTUEsHCIWaNJruAAAAzgIAAFBLAwQUAAgICAAGjOFWAAAAAAAAAAAAAAAADwAAAHhsL3dvcmtib29rLnhtbI1TS27bMBDd9xQq4a2tj2PXMSwHrj9IgKYtkjRZBpQ4sthQpEDStpOiQDfd9yxd9RjJjTqiLCdBu+hCImeGfPPmzXBysiuEtwFtuJIxCXsB8UCminG5jsmnq1V3RDxjqWRUKAkxuQdDTqavJlul7xKl7jy8L01McmvLse+bNIeCmp4qQWIkU7qgFk299k2pgTKTA9hC+FEQDP2CckkahLH+HwyVZTyFhUqrAqRtQDQIapG9yXlpyHSScQHXTUEeLcv3tEDacypS4k8PtD9qL6HpXVWu8HRMMioMYKG52n5IPkNqsSIqBPEYtRAeB0ftkRcQyuJJTIPO2nHNYWue4rXpEE+V5l+UtFRcploJEROrq302JGp5+q/IZS3UFU1M69zdcMnUNibYovtn+63b3nBmc2zgsD86an2nwNe5jckoPI6IZ2lyUQsVk0GA1zKujXVJHArFSjaA+WoLC/KfVeR61q6edII+/Hz8/vjj4ffDr5ou+s8YZnezYjG84YYnAlnrMceAPmORQ22hGGRcAqub89Lysko6UQ9NyTljIFsVhKrVahMi8YbO7U7IoneL3bSgFxRrpfXdTYJdSoFV+tDk6RPz151ZJxx3zjvRxH9GYfrCQnqYMcWB4QiNxc1VJVGzsBZRQ3auGGLPsPR9/EB8by9AWIpUe0EQhLUIsLPvjHXrfvaFwv1f8y94oqGZeDf8xKs0j8nXN8NoOB8No240C/vdMFwOum/7R4PuarlaYavni/nx6hs+BIc6xm/e8DdW46u+gOzyHodxF5PlLgUxc5x8PNb8HTW/HeLpH1BLBwjKh4VyXgIAACEEAABQSwMEFAAICAgABozhVgAAAAAAAAAAAAAAAA0AAAB4bC9zdHlsZXMueG1s7Vtbb9s2GH3frxCU1y2iLUe2CttFp8LDXoZiTYEB2x5oibaEUqRAMa3dXz9SlGVJJh1fkjYZKCOR+F0PD6+RmenbTY6dL4iVGSUzd3ALXAeRmCYZWc/cT/eLXyauU3JIEogpQTN3i0r37fynacm3GH1MEeKOiEDKmZtyXrzxvDJOUQ7LW1ogIjQrynLIRZGtvbJgCCaldMqxNwQg8HKYEXc+JQ/5IuelE9MHwmfupBE56vZ7IrAFI9dR4SKaCCi/IYIYxK6nNb7rGieJl+feVlz/OGn6Js8NbkHXDdwCAAym456pwWxyENFgGOoR663HoGt98/PNjQRrsB4cVktaejXx8+mKkj3/Y1cJ5tPym/MFYhFhIM1jiilz2Ho5cxcLUF1VPpgjZRZBnC1ZJoUrmGd4q8TDyjmFrBTdRcWrsqscvUy9kO9Yptq4HRAcBByC0SsNuVQqzh6Q1D0X4z8w9ZHGftZKVjfZtzOMm77tu0ownxaQc8TIQhSc+vl+W4jRQcRMp8JUdo9YrxncDoZ3pzuUFGeJRLGO2hV/X10yzLKriCL5U8VvxWyyVTdRyyVliZjH2/VUIifJ4JoSiD8VM3cFcYncRvSefiU74XyK0YqLNCxbp/LOaSHRUM5pLh52PhKIinxZBqdaO0S3S8Xcv0vXF4rcfZEC0pd+b1SPMVI/iAaJEcYfpf9fq6ZVhkCk26wOlzVSFeSkLlqzflSR6gIsCrxdUBmkGq9K8Gtl0hG9w9ma5Khn+IFRjmJerfKVeD6FO0MnpSz7JkLLIbSuV1W5KeBZLEWqvq7D0Yb/STlUUQSmrwwW90LY0JuRpEosdGXKMvL5ni6yRi1oKhoYDqbxZ5TsQKZZIlxblt5m1WMK7HkaXMpTjbNPVFvcZmrXQV4PmKEFYwBz8diyYCwYC8aCsWAuATPyX9JKORq8KDSjF4Vm+JLQhD8YjNfevqvN/JPs4zerQ+htQFdif22b+vpFnaXtXNoCS9sltI0tbZfQNrG0XUJba0kY7Wkbtmkb6Gm79h3Pc3CmUn2/5cBSdvbgtJQ92cAcWspMGw7by86m7M5Sdu7+zFJ29vRvKbtm+gdPSdn/bzMbPv43gCWtR9r4hHexlrQj62ZgSTt/5bSkXbB2WtJOndMG9mXQSbR59ZcGraNAzRcIgduSOvKo28z9Q57QxC3mlg8Z5hlRJe/QIaJ5Dnf2g7uOg290cP4G/zZOQccp0Do9MIZIvG18xh2f0TGfTq5Jx2+s8/uAWCzaoHEJOy7qkN2ezPk02bS+k3Gr8vXn7/TH7KrQV8TfH2zsne9T1yOJ5e+yPiop7rKrblAS1UURyZCrr9knO9SYfACQP3qN1JnymBCYfKRcr5kY6wPAxKiROn00k8/E6CPlek0E5MeUR+8Tiktf0zD0/SAwMaqOgR4giEy8BQEApmgmbNJDn2c/Qk7n2tza5h5yvB+Y2vRYDzHV1NwTJafncb0/pquraRjqW9uUR+n0eUx9R+l0Gtmn9D6+H0X6PDK/aQSbNWFo0si+qO+jQWBgJ5AfffuYRonvh6FeI330CHzfpJGj0awxIZAYTBq/Wpe93vzt7eZ1b/9/NfP/AFBLBwjSxqnyrgQAAJwzAABQSwMEFAAICAgABozhVgAAAAAAAAAAAAAAABgAAAB4bC93b3Jrc2hlZXRzL3NoZWV0MS54bWy9WF1zmzoQfb+/guG9xuDvjO1O68RJWuemc5O2M32TQRhNAHEl2U7y67v6AARmMnmo+xLD6rBn9+wisZl/fM5S54AZJzRfuH6v7zo4D2lE8t3C/f64/jB1HS5QHqGU5njhvmDuflz+Mz9S9sQTjIUDDnK+cBMhigvP42GCM8R7tMA5rMSUZUjALdt5vGAYReqhLPWCfn/sZYjkrvZwwd7jg8YxCfElDfcZzoV2wnCKBITPE1Lw0ttz9C5/EUNHSLWMxwrxUq9U/vzhib+MhIxyGoteSDMT2mmWM2/WyDML3xNYhtjTvvgAjgtIbktSIl5UjO5yrpx/Y05MUoHZHY2gLjFKOYa1Au3wAxbfC7UuHuk3MJTL3nLumYeX84iAhLLsDsPxwv3kX9z5MwlRiB8EH7l17fCEHtcQ4D5FvPSnjNeMRBuSY7AKtjfG/+hxRdMbUAJay174hUGy0sDILoEQNzgWlUuBtg84xaHAkf3c/V6kQPLwkm1pWjmIcIz2qZAhAB1lpf0AES/cXOqZgktaSIoVTlOZp+uEEnsL/sdD13mlNHsIUQoq+f2+df+verxtlXpu0AvdK1nMqnwbtpQ+SZP025dVUllIfQsk3xwThesgsB5wHU19rx91+P+mInXBpGP7uizNWrUM1NooASr8JJFIFu60NxnPRgM/GFUyQVFusJQcoh704MV+hWKUFiM/1Tpv8AGngFfx2DYg0Ol5Df7lHDTl6q9UN0UFl/UzTsM9FzQzgekKJSSKcN5Jqzgz9AxRwi/J1S8XL7JCUmvtJuj3JkqgP0sZGMqgovTPTTkwlIO/l+XYUA47KP1Rb3AGyomhnFSUQZ3l6CxZTg3ltIvyPML6fcM5qzgHZ+cse9av35Ph2UnLrvUH3ZkO9e6ltwV9oiKBlnNGjw5Tb5Wm1jtIxSa3ogA2p9FJHBr+xnalgjvJEBKXfHKjhWMD3MLDHKyHZX/uHWSEBvFZI8YWwm8iVqc+gibi8hQxaCKuNGJiIYZNxFojphZi1ERca8TMQoybiBuNkN1YQSZNyK2B+BZk2oR86YDMmpCvBhLYqrWE3XRhWtLedVD5tbgedE3VOsEbraPPtT/bOYEObWCH1qrqZ4MZ2phWXVddmFZlLw3GbiC/VdurLkyruOsuTKu61wbTaPhWeW86MEGrvLcGY7d00Crvly5M6935ajB24wctnTddmJbOd11co+5W8t/ahs7QS2vf9Ln60G6GMvvLbS0JW6F41j6N9oKu1YBRzweB/O6rF2DaYCQX94WavpwEvvZhYqqng109GbQtMKJUxw1l5JXmAqUrGOkwsw4nmEsFCU8XPD3n3CG2I0CcqvkBzjkzUZhr+OBWV/ASbKkAqcq7RI0l8m7k+1Pf7weDcRD0h/BMTKnoXvKq2WpfwBd9gdkDecX6oLemBzVzmePUN7fVR7frSBf3TLFH9Jg/Jji/hyyhboxAkmqOXbgFZYIhArPCNkXh06c8+pkQUY1xDkyt1sQUwuSwopkciLkcevKGqJcFgZNZhlaqWVtCWhBZHXVUa1XWSgAnInEMiudiTRivqSrzfRRdHepeXM5pFOlpDzrEuoZL7VGbq2ubDEZRPWs77IJAjWEy098O1f8Ylr8BUEsHCBsjDZXDBAAApxAAAFBLAwQUAAgICAAGjOFWAAAAAAAAAAAAAAAAIwAAAHhsL3dvcmtzaGVldHMvX3JlbHMvc2hlZXQxLnhtbC5yZWxzjY/LCsIwEEX3fkWYvUnrQkSadiNCt1I/ICTTNNg8SOLr781GseDC5cy9c4bTdA87kxvGZLzjUNMKCDrplXGaw3k4rnfQtavmhLPIpZImExIpNy5xmHIOe8aSnNCKRH1AV5LRRytyGaNmQciL0Mg2VbVl8ZsB7YJJesUh9qoGMjwD/sP242gkHry8WnT5xwumorgXj4IUUWPmQOl79wlrWrDAiiJbOLYvUEsHCMLVMZeoAAAAGgEAAFBLAwQUAAgICAAGjOFWAAAAAAAAAAAAAAAAFAAAAHhsL3NoYXJlZFN0cmluZ3MueG1srZXfatRAFMbvfYphruqFO2svipQkRVy9s164ej/ujt1AMolzJqWlFHSFCtarIgiFIu0TxD+Ly3ZboU9w5o08k+KiIBqTJTDJJPP9zne+CUmwsZMmbFsZiDMd8tudLmdKD7JhrLdC/qT/4NYdzsBKPZRJplXIdxXwjehGAGAZSTWEfGRtvi4EDEYqldDJcqXpyfPMpNLS1GwJyI2SQxgpZdNErHa7ayKVseZskBXahnx1jbNCxy8KdW9xIwogjoKqyDrkckC1iQLKbCse4Rl+wONA2CgQftnflp5g6d5gied4yfCiupjiZyzrqY/xkkQTd9BA+5603+ouPnKH+JUqXJDNFTy/2UQ1wy81dacUycSNaZzijJHPT+4tTnCOZdVnNSxSq2/nn9jZIk4PZY2oRHOv6Dj8o1WfwXK4v3r9D+pHb8SN/ZYQbOzeXcsFzq9qM86q0L5T8Zdkauxe+zNbuSrxtC7ihNzPPcBvw0/SAXU6rQfY2+tJK8WjXBlp6eMAnbugN2Wq9vcb6h9baWw/bkG4r4et9L0MmoufZknRovZDCdAuumsD1RdSmTYZLgdUefJdLcHRMjA9pSG2u431fZVWk8K0eEF3qAMtk80iffZ7K4J+mNEPUEsHCCiYamHXAQAAbgcAAFBLAwQUAAgICAAGjOFWAAAAAAAAAAAAAAAAGAAAAHhsL2RyYXdpbmdzL2RyYXdpbmcxLnhtbJ2QzQ6CMBCE7z4F2bsUPRhD+LkQn0AfYEMXaEK3TbcKvr1NkLvxOJnMl5mp2tXO2YuCGMc1nPICMuLeacNjDY/77XiFTCKyxtkx1fAmgbY5VKsO5SJdyFKepUyyhilGXyol/UQWJXeeOLmDCxZjkmFUOuCSyHZW56K4KPGBUMtEFLvNgS8P/6BZNLznf2rjhsH01Ln+aYnjBgk0Y0xfyGS8QFOpfWjzAVBLBwjHzU6rqAAAACsBAABQSwMEFAAICAgABozhVgAAAAAAAAAAAAAAABoAAAB4bC9fcmVscy93b3JrYm9vay54bWwucmVsc62RTWvDMAyG7/0VRvfFSQdjjDi9jEGv/fgBxlHi0MQ2kta1/34uG1sKZezQk9DX875I9eo0jeqIxEMMBqqiBIXBxXYIvYH97u3hGVbNot7gaCWPsB8Sq7wT2IAXSS9as/M4WS5iwpA7XaTJSk6p18m6g+1RL8vySdOcAc0VU61bA7RuK1C7c8L/sGPXDQ5fo3ufMMgNCc1yHpEz0VKPYuArLzIH9G355T3lPyId2CPKr4OfUjZ3CdVfZh7vegtvCdutUH7s/CTz8reZRa2v3t18AlBLBwhP8Pl60gAAACUCAABQSwMEFAAICAgABozhVgAAAAAAAAAAAAAAABEAAABkb2NQcm9wcy9jb3JlLnhtbH1Sy07DMBC88xWR74nthBZqtakEqCcqIWgF4macbWpIHMt2X3+PkzRpgYrbzs549uXxdF8WwRaMlZWaIBoRFIASVSZVPkHLxSy8RYF1XGW8qBRM0AEsmqZXY6GZqAw8mUqDcRJs4I2UZUJP0No5zTC2Yg0lt5FXKE+uKlNy56HJsebii+eAY0KGuATHM+44rg1D3Tuio2Umeku9MUVjkAkMBZSgnMU0ovikdWBKe/FBw5wpS+kOGi5KO7JX763shbvdLtoljdT3T/Hb/PGlGTWUql6VAJSOj40wYYA7yAJvwNpyHfOa3D8sZiiNCR2EZBiSwYLeMjpiyfX7GP96Xxu2cWXSmj0BH2dghZHa+Ru25I+ExwVX+cYvPDWb8HnZSPpUfcqCWzf3R19JyO4O3uNCruuoPOb+HSlOQnITErqICUtiRunZSJ1BU9nAVtZ/L01GTdUe123bzccnCNfO1AMfO+kKaNNd+OdDpt9QSwcIJTw/E2wBAADcAgAAUEsDBBQACAgIAAaM4VYAAAAAAAAAAAAAAAAQAAAAZG9jUHJvcHMvYXBwLnhtbJ2RTWsDIRCG7/0Vi/Sadb8/gmsolJ4K7WGb9BaMjollV2W1afLvaxKa5FxBcOYdnndmJIvDOER7mJwyukNpnKAINDdC6W2HPvqXWYMi55kWbDAaOnQEhxb0gbxPxsLkFbgoELTr0M57O8fY8R2MzMVB1kGRZhqZD+G0xUZKxeHZ8O8RtMdZklQYDh60ADGzVyC6EOd7/1+oMPzUn1v2Rxt4lPQw2oF5oATfnr3xbOjVCDQv2iBcQ/Jk7aA482En9FVtJng7m+A6zuJwH1dKC/Pj1p9Nta6K6K5kHcb4Au5xI+pUZK0oy5wnshZ8I1neyI0ULCsB8oJzaFuWEXxvdnJeXj6DpmWchHMu+MsRfNs7/QVQSwcIrbMtsRIBAAC8AQAAUEsDBBQACAgIAAaM4VYAAAAAAAAAAAAAAAATAAAAZG9jUHJvcHMvY3VzdG9tLnhtbJ3OsQrCMBSF4d2nCNnbVAeR0rSLODtU95DetgFzb8hNi317I4LujocfPk7TPf1DrBDZEWq5LyspAC0NDictb/2lOEnByeBgHoSg5QYsu3bXXCMFiMkBiywgazmnFGql2M7gDZc5Yy4jRW9SnnFSNI7Owpns4gGTOlTVUdmFE/kifDn58eo1/UsOZN/v+N5vIXtto35n2xdQSwcI4dYAgJcAAADxAAAAUEsDBBQACAgIAAaM4VYAAAAAAAAAAAAAAAATAAAAW0NvbnRlbnRfVHlwZXNdLnhtbL1VyU7DMBC99ysiX1HilgNCKGkPLEeoRDkjY08S03iR7W5/j520pSqhixr15MQzb5nxlo6WoormYCxXMkODpI8ikFQxLosMfUxe4ns0GvbSyUqDjXyutBkqndMPGFtagiA2URqkj+TKCOL8rymwJnRKCsC3/f4dpko6kC52gQMN0yfIyaxy0fPSTze6Ho6ixyYvSGWIaF1xSpwP4xDFrTgDlT0AnEu25y5eO0s8ss6xJdf25n8FLYs9AS5CZWG+HfGtoR1SBzzmzbfbcAbRmBj3SoRPwJ+hEpx0XE+b0rLCC2WmX0pNk8Ntb1FTec4pMEVnwkMSqw0QZksAJ6qkHhNBuDyib92qAtu1ek16QuU1wOJ6GHRsYst/uo9m5X/dXGkP2JIYYO/O+IPe+VLsch/xwQxZhLTNx+UrsiY6otu0ffckXKPx3uTYKG39nWjg/Eo3egEda08ExvHDm36r6Kkvbi2EW44BO1ebzqxT4mL5huaveC/F9fs0/AFQSwcImhVGRHsBAADOBgAAUEsBAhQAFAAICAgABozhVoWaNJruAAAAzgIAAAsAAAAAAAAAAAAAAAAAAAAAAF9yZWxzLy5yZWxzUEsBAhQAFAAICAgABozhVsqHhXJeAgAAIQQAAA8AAAAAAAAAAAAAAAAAJwEAAHhsL3dvcmtib29rLnhtbFBLAQIUABQACAgIAAaM4VbSxqnyrgQAAJwzAAANAAAAAAAAAAAAAAAAAMIDAAB4bC9zdHlsZXMueG1sUEsBAhQAFAAICAgABozhVhsjDZXDBAAApxAAABgAAAAAAAAAAAAAAAAAqwgAAHhsL3dvcmtzaGVldHMvc2hlZXQxLnhtbFBLAQIUABQACAgIAAaM4VbC1TGXqAAAABoBAAAjAAAAAAAAAAAAAAAAALQNAAB4bC93b3Jrc2hlZXRzL19yZWxzL3NoZWV0MS54bWwucmVsc1BLAQIUABQACAgIAAaM4VYomGph1wEAAG4HAAAUAAAAAAAAAAAAAAAAAK0OAAB4bC9zaGFyZWRTdHJpbmdzLnhtbFBLAQIUABQACAgIAAaM4VbHzU6rqAAAACsBAAAYAAAAAAAAAAAAAAAAAMYQAAB4bC9kcmF3aW5ncy9kcmF3aW5nMS54bWxQSwECFAAUAAgICAAGjOFWT/D5etIAAAAlAgAAGgAAAAAAAAAAAAAAAAC0EQAAeGwvX3JlbHMvd29ya2Jvb2sueG1sLnJlbHNQSwECFAAUAAgICAAGjOFWJTw/E2wBAADcAgAAEQAAAAAAAAAAAAAAAADOEgAAZG9jUHJvcHMvY29yZS54bWxQSwECFAAUAAgICAAGjOFWrbMtsRIBAAC8AQAAEAAAAAAAAAAAAAAAAAB5FAAAZG9jUHJvcHMvYXBwLnhtbFBLAQIUABQACAgIAAaM4Vbh1gCAlwAAAPEAAAATAAAAAAAAAAAAAAAAAMkVAABkb2NQcm9wcy9jdXN0b20ueG1sUEsBAhQAFAAICAgABozhVpoVRkR7AQAAzgYAABMAAAAAAAAAAAAAAAAAoRYAAFtDb250ZW50X1R5cGVzXS54bWxQSwUGAAAAAAwADAAXAwAAXRgAAAAA";
        // Totals are read from Data, while the rows come from Data.Operations, so Data here must
        // be an object, not a list. Volume counters are multiplied by 1000 before Round: a counter
        // of 12.3456 becomes 12345.6 and is then rounded. Density and temperature are rounded with
        // an explicit precision of 1.
        var blank1 =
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

        // This template reads the user name parts, start and end from Data.Shift and rows from
        // Data.Operations. The second table uses Data.Events. The event payload uses double
        // braces, so Handlebars HTML-escapes it. Its column order differs from the operations
        // archive: density and temperature come before the counters. The counters are scaled by
        // 1000 the same way.
        var blank2 =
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

        // Triple braces output FormatPayload without HTML escaping, so any markup it returns is
        // rendered as HTML. The shift template, by contrast, escapes the same helper's output.
        var blank3 =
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
        // Data is iterated directly. CreatedAt and ClosedAt both go through DateFormat, so
        // ClosedAt reaches the helper even for a document that is not yet closed.
        var blank4 =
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
        // The header reads Data.Document and the rows come from Data.Operations. The row layout
        // matches the shift template, including the 1000 multiplier on volume counters.
        var blank5 =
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
        // Each row needs UserName, StartTime and EndTime. EndTime reaches DateFormat even for a
        // shift that has not ended.
        var blank6 =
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
        // This template has twelve columns per alarm. The priority prints as its name followed by
        // the number in parentheses, for example "Авария (1)" for the first seeded priority. The
        // time fields TimeOn, TimeOff and TimeAck all go through DateFormat, whether or not each
        // is set.
        var blank7 =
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
        // Data.1 and Data.2 are Handlebars path lookups of keys "1" and "2" in the current item's
        // Data. Only two measurements are printed; a third needs another header and cell added by
        // hand. The HTML comment inside the template is kept in the stored content.
        var blank8 =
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
        // For the two resources that get both formats, the excel entry is seeded with IsActual
        // false and the html entry with true, so the html one is the active default. File names
        // are not unique across resources: ArchiveEntitySignal and ArchiveAlarm both use
        // ArchiveAlarm.html, so the file name alone does not identify a template. In the additive
        // template, the counters are rounded without the 1000 multiplier, and density is rounded
        // to 3 places.
        var defaultTemplates = new List<TemplateReportModel>
        {
            new()
            {
                // Every entry shares one of two display names. Entries are told apart only by
                // Resource together with the file name.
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
                TemplateContent = Encoding.UTF8.GetBytes(blank)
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
                TemplateContent = Encoding.UTF8.GetBytes(blank1)
            },
            //===========смена
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.Shift,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "Shift.html",
                TemplateContent = Encoding.UTF8.GetBytes(blank2)
            },
            //системный журнал
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveEvent,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveEvent.html",
                TemplateContent = Encoding.UTF8.GetBytes(blank3)
            },
            //документы
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveDocument,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveDocument.html",
                TemplateContent = Encoding.UTF8.GetBytes(blank4)
            },
            //документ
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.Document,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "Document.html",
                TemplateContent = Encoding.UTF8.GetBytes(blank5)
            },
            //смены
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveShift,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveShift.html",
                TemplateContent = Encoding.UTF8.GetBytes(blank6)
            },
            //события
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveAlarm,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveAlarm.html",
                TemplateContent = Encoding.UTF8.GetBytes(blank7)
            },
            //тренд
            new()
            {
                Name = "Базовый шаблон (html)",
                Resource = ResourceType.ArchiveTrend,
                Created = DateTimeOffset.Now,
                IsActual = true,
                TemplateFilename = "ArchiveTrend.html",
                TemplateContent = Encoding.UTF8.GetBytes(blank8)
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

        return defaultTemplates;
    }
}

/*
 * App settings service that lists settings by code and resource, saves one model and deletes by
 * int id, each call returning models.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.AppSetting.Models;

namespace Sakura.Modules.AppSetting.Interfaces
{
    public interface IAppSettingService
    {
        Task<List<AppSettingModel>> GetAsync(string code, string resource);

        Task<AppSettingModel> SaveAsync(AppSettingModel data);

        Task<AppSettingModel> DeleteAsync(int id);
    }
}

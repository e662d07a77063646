/*
 * Contract for inspecting a database server from connection settings: one method lists its
 * database names and the other fetches info models for it, both asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Interfaces;

public interface IIntegrationDatabaseService
{
    Task<List<string>> GetDatabaseListAsync(IntegrationDatabaseConnectionModel connection);
    Task<List<IntegrationDatabaseInfoModel>> GetDatabaseInfoAsync(IntegrationDatabaseConnectionModel connection);
}

/*
 * Limit repository that adds a bulk insert taking a sequence of limits and returning a sequence of
 * LimitModel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Partner.Models;

namespace Sakura.Modules.Glossary.Partner.Interfaces
{
    public interface ILimitRepository : IAsyncRepository<LimitModel>
    {
        Task<IEnumerable<LimitModel>> AddRange(IEnumerable<LimitModel> limits);
    }
}

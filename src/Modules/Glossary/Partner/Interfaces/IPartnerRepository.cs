/*
 * Repository contract for PartnerModel, adding nothing to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Partner.Models;

namespace Sakura.Modules.Glossary.Partner.Interfaces
{
    public interface IPartnerRepository : IAsyncRepository<PartnerModel>
    {
    }
}

/*
 * Contract that returns a list of resource metadata models, synchronously.
 */
using System.Collections.Generic;
using Sakura.Modules.Resource.Models;

namespace Sakura.Modules.Resource.Interfaces;

public interface IResourceService
{
    List<ResourceMetaModel> GetMeta();
}

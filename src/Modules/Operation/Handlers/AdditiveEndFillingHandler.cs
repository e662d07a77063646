/*
 * Handles the additive end-filling message by passing the entity's Id and the operation info to
 * the additive operation service, which saves it. The handler itself adds no checks or events.
 */
using Sakura.Core.Common;
using Sakura.Modules.Operation.Dto;
using Sakura.Modules.Operation.Interfaces;

namespace Sakura.Modules.Operation.Handlers;

public class AdditiveEndFillingHandler : IHubHandler<AdditiveEndFillingDto>
{
    private readonly IAdditiveOperationService _additiveOperationService;

    public AdditiveEndFillingHandler(IAdditiveOperationService additiveOperationService)
    {
        _additiveOperationService = additiveOperationService;
    }

    public async Task Handle(AdditiveEndFillingDto payload)
    {
        // Awaited, so a failure while saving reaches whoever dispatches this handler.
        await _additiveOperationService.SaveOperation(payload.Entity.Id, payload.Operation);
    }
}

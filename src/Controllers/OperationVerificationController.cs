/*
 * Serves a read-only, paged listing of operation verification records at
 * api/operation-verification to any authenticated caller. Query-string table parameters drive
 * filtering, ordering and paging, applied in that order to the repository's queryable through the
 * Sakura.Utils.Extensions helpers.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core.Domain.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Controllers;

[Route("api/operation-verification")]
[ApiController]
public class OperationVerificationController : ControllerBase
{
    private readonly IOperationVerificationRepository _operationVerificationRepository;


    public OperationVerificationController(
        IOperationVerificationRepository operationVerificationRepository)
    {
        _operationVerificationRepository = operationVerificationRepository;
    }


    [HttpGet]
    [Authorize]
    public async Task<ActionResult> GetAsync([FromQuery] TableRequestParams tableRequestParams)
    {
        // Filtering runs before ordering and paging, so each page is cut from the filtered, sorted
        // set.
        var result = await _operationVerificationRepository
            .GetAsQueryable()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
            .GetPageAsync(tableRequestParams.Page, tableRequestParams.Size);

        return Ok(result);
    }
}

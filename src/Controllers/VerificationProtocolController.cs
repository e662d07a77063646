/*
 * Manages verification protocols at api/verification-protocol. It offers paged and single reads,
 * creation for an ASN, updates, closing, attaching and detaching operation verifications, and
 * rendering a protocol through a stored Handlebars template. Reads go straight to the
 * repositories. Every change goes through the protocol or operation verification service and needs
 * the Witness role. Update and close turn ObjectNotFoundException into 404, while the other
 * endpoints pass service results and exceptions through unchanged.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core.Domain.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Domain.Services;
using Sakura.Core.Exceptions;
using Sakura.Models;
using Sakura.Modules.Glossary.TemplateReport.Interfaces;
using Sakura.Modules.Glossary.TemplateReport.Models;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Controllers;

[Route("api/verification-protocol")]
[ApiController]
public class VerificationProtocolController : ControllerBase
{
    private IVerificationProtocolService verificationProtocolService;
    private IOperationVerificationService operationVerificationService;
    private IVerificationProtocolRepository verificationProtocolRepository;
    private ITemplateReportRepository templateReportRepository;

    public VerificationProtocolController(
        IVerificationProtocolService verificationProtocolService,
        IOperationVerificationService operationVerificationService,
        IVerificationProtocolRepository verificationProtocolRepository,
        ITemplateReportRepository templateReportRepository)
    {
        this.verificationProtocolService = verificationProtocolService;
        this.operationVerificationService = operationVerificationService;
        this.verificationProtocolRepository = verificationProtocolRepository;
        this.templateReportRepository = templateReportRepository;
    }


    [HttpGet]
    [Authorize]
    public async Task<ActionResult> Get([FromQuery] TableRequestParams tableRequestParams)
    {
        // This uses the same filter, order and page pipeline as the operation verification
        // listing, here over protocol records.
        var result = await verificationProtocolRepository
            .GetAsQueryable()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
            .GetPageAsync(tableRequestParams.Page, tableRequestParams.Size);

        return Ok(result);
    }

    [HttpGet("{id}")]
    [Authorize]
    public async Task<ActionResult<VerificationProtocolModel>> Get(int id)
    {
        var document = await verificationProtocolRepository.GetAsync(id);

        // A missing id gives 404; otherwise the stored model is returned as the action value.
        if (document == null)
            return NotFound();

        return document;
    }

    /// <summary>
    /// asnId is a simple type with no source attribute, so under ApiController it is bound from the
    /// query string.
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "Witness")]
    public async Task<VerificationProtocolModel> Create(int asnId)
    {
        return await verificationProtocolService.Create(asnId);
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Witness")]
    public async Task<ActionResult<VerificationProtocolModel>> Update(int id,
        [FromBody] VerificationProtocolModel protocol)
    {
        // Only ObjectNotFoundException is caught here; any other failure from the service reaches
        // the framework's error handling.
        try
        {
            return await verificationProtocolService.Update(id, protocol);
        }
        catch (ObjectNotFoundException)
        {
            return NotFound();
        }
    }

    [HttpPost("{id}/close")]
    [Authorize(Roles = "Witness")]
    public async Task<ActionResult<VerificationProtocolModel>> CloseProtocol(int id)
    {
        try
        {
            return await verificationProtocolService.Close(id);
        }
        catch (ObjectNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Sends both the protocol id and the operation id to the service and returns the protocol it
    /// gives back.
    /// </summary>
    [HttpPost("{id}/operation/{idOperation}")]
    [Authorize(Roles = "Witness")]
    public async Task<ActionResult<VerificationProtocolModel>> AppendMeasurement(int id, int idOperation)
    {
        return await verificationProtocolService.AppendOperation(id, idOperation);
    }

    [HttpPut("{id}/operation/{idOperation}")]
    [Authorize(Roles = "Witness")]
    public async Task<ActionResult<OperationVerificationModel>> UpdateMeasurement(int id, int idOperation,
        [FromBody] OperationVerificationModel operation)
    {
        // Only idOperation and the body reach the service, so the route id takes no part in this
        // update.
        return await operationVerificationService.Update(idOperation, operation);
    }

    [HttpDelete("{id}/operation/{idOperation}")]
    [Authorize(Roles = "Witness")]
    public async Task<ActionResult<VerificationProtocolModel>> RemoveMeasurement(int id, int idOperation)
    {
        // Detaches the operation and returns the protocol as the service leaves it.
        return await verificationProtocolService.RemoveOperation(id, idOperation);
    }

    [HttpGet("{id}/document/{idTemplate}")]
    [Authorize]
    public async Task<ActionResult<string>> GenerateDocument(int id, int idTemplate)
    {
        // Both lookups run before the null check, so either a missing protocol or a missing
        // template gives 404.
        var document = await verificationProtocolRepository.GetAsync(id);
        var templateReport = await templateReportRepository.GetAsync(idTemplate);
        if (document == null || templateReport == null)
            return NotFound();

        // TemplateContent holds the template as UTF-8 bytes. It is decoded and compiled on every
        // request, then applied to the protocol model, whose properties the template can
        // reference.
        var template = HandlebarsDotNet.Handlebars.Compile(System.Text.Encoding.UTF8.GetString(templateReport.TemplateContent));

        return template(document);
    }
}

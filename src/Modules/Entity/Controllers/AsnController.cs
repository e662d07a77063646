/*
 * Exposes ASN records over HTTP for authenticated users. Reads go straight to the repository,
 * while every change goes through the ASN service, which returns the updated model. The role rules
 * differ per action: full updates and fuel type changes need Administrator, changing the filling
 * algorithm needs Operator, and state and repair changes are open to any signed-in user.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Modules.Entity.Dto;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Entity.Controllers;

[Route("api/[controller]")]
[ApiController]
public class AsnController:ControllerBase
{
    /// <summary>
    /// The repository serves reads only; all writes in this controller go through the service.
    /// </summary>
    private readonly IAsnService _asnService;
    private readonly IAsnRepository _asnRepository;

    public AsnController(IAsnService asnService,IAsnRepository asnRepository)
    {
        _asnService = asnService;
        _asnRepository = asnRepository;
    }
    
    [HttpGet]
    [Authorize]
    public async Task<ActionResult<List<AsnModel>>> Get()
    {
        // The returned list is wrapped into an ActionResult by implicit conversion, so a 200
        // carries the list as its body.
        return await _asnRepository.GetAsync();
    }
    
    [HttpGet("{id}")]
    [Authorize]
    public async Task<ActionResult<AsnModel>> GetSingle(int id)
    {
        return await _asnRepository.GetAsync(id);
    }
    
    [HttpPut("{id}")]
    [Authorize(Roles = "Administrator")]
    public async Task<AsnModel> Update(int id,AsnModel asn)
    {
        return  await _asnService.UpdateAsync(id, asn);
    }
    
    [HttpPut("{id}/state")]
    [Authorize]
    public async Task<ActionResult<AsnModel>> UpdateState(int id,AsnState state)
    {
        return await _asnService.UpdateStateAsync(id,state);
    }
    
    [HttpPut("{id}/fuel-type/{idFuelType}")]
    [Authorize(Roles = "Administrator")]
    public async Task<AsnModel> UpdateFuelType(int id,int idFuelType)
    {
        return await _asnService.UpdateFuelTypeAsync(id,idFuelType);
    }
    
    /// <summary>
    /// The algorithm arrives as a raw route segment and is passed on unchanged as a string.
    /// </summary>
    [HttpPut("{id}/algorithm/{algorithm}")]
    [Authorize(Roles = "Operator")]
    public async Task<AsnModel> UpdateFillingAlgorithm(int id,string algorithm)
    {
        return await _asnService.UpdateFillingAlgorithm(id,algorithm);
    }

    /// <summary>
    /// The message and state come from the JSON body.
    /// </summary>
    [HttpPut("{id}/repair")]
    [Authorize]
    public async Task<AsnModel> UpdateRepair(int id,[FromBody]UpdateAsnRepairStatusDto payload)
    {
        return await _asnService.UpdateRepairStateAsync(id,payload.Message,payload.State);
    }
}

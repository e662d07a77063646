/*
 * Exposes document types over HTTP under api/document-type, and every action requires an
 * authorized caller. Reads go straight to the repository. Create, import, update and delete go
 * through the service, which validates input and records events.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.DocumentType.Interfaces;
using Sakura.Modules.Glossary.DocumentType.Models;


namespace Sakura.Modules.Glossary.DocumentType.Controllers
{
    [Route("api/document-type")]
    [ApiController]
    public class DocumentTypeController : ControllerBase
    {
        private readonly IDocumentTypeRepository _documentTypeRepository;
        private readonly IDocumentTypeService _documentTypeService;

        public DocumentTypeController(IDocumentTypeRepository documentTypeRepository, IDocumentTypeService documentTypeService)
        {
            _documentTypeRepository = documentTypeRepository;
            _documentTypeService = documentTypeService;
        }

        [HttpGet]
        [Authorize]
        public async Task<ActionResult> Get()
        {
            // Sorting the bool in descending order puts actual types (true) before non-actual
            // ones, and each group is then ordered by name.
            var result = await _documentTypeRepository.GetAsQueryable().OrderByDescending(u => u.IsActual).ThenBy(u => u.Name).ToListAsync();
            return Ok(result);
        }
        
        [HttpGet("light/actual")]
        [Authorize]
        public async Task<ActionResult> GetActual()
        {
            // Returns only actual types, projected to Id and Name, so the rest of the row,
            // including the json Layout and Attributes, is not sent.
            var result = await _documentTypeRepository.GetAsQueryable().Where(u => u.IsActual).OrderByDescending(u => u.IsActual).ThenBy(u => u.Name).Select(u => new {u.Id, u.Name}).ToListAsync();
            return Ok(result);
        }

        [HttpGet("{id}")]
        [Authorize]
        public async Task<DocumentTypeModel> GetSingle(int id)
        {
            // Returns whatever the repository gives, so an unknown id yields null here rather than
            // an error.
            return await _documentTypeRepository.GetAsync(id);
        }
        
        [HttpPost]
        [Authorize]
        public async Task<DocumentTypeModel> Create([FromBody] DocumentTypeModel documentType)
        {
            return await _documentTypeService.CreateAsync(documentType);
        }
        
        [HttpPost("import")]
        [Authorize]
        public async Task<List<DocumentTypeModel>> Import([FromBody] List<DocumentTypeModel> items)
        {
            // The service creates the items one after another; see ImportAsync for what happens
            // when an item fails.
            return await _documentTypeService.ImportAsync(items);
        }

        [HttpPut("{id}")]
        [Authorize]
        public async Task<DocumentTypeModel> Update(int id, [FromBody] DocumentTypeModel typeDocument)
        {
            return await _documentTypeService.UpdateAsync(id, typeDocument);
        }

        [HttpDelete("{id}")]
        [Authorize]
        public async Task<DocumentTypeModel> Delete(int id)
        {
            // Soft delete: the service stamps Deleted instead of removing the row.
            return await _documentTypeService.DeleteAsync(id, false);
        }
    }
}

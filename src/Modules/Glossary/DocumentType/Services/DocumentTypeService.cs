/*
 * Holds the write rules for document types. Create and update require Name and PatternNumber, copy
 * a fixed set of fields onto the entity, save it through the repository and then record an event
 * carrying the saved entity. Delete is soft: it stamps Deleted, and it is refused while the app's
 * filling settings still list the type. Import and integration sync both end in CreateAsync or
 * UpdateAsync, so they get the same checks and events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Sakura.Core.Common;
using Sakura.Core.Exceptions;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.DocumentType.Interfaces;
using Sakura.Modules.Glossary.DocumentType.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Utils;


namespace Sakura.Modules.Glossary.DocumentType.Services
{
    public class DocumentTypeService : IDocumentTypeService
    {
        private readonly IDocumentTypeRepository _documentTypeRepository;
        private readonly IEventService _eventService;
        /// <summary>
        /// Read only in DeleteAsync, to find the document types that the filling settings still
        /// point to.
        /// </summary>
        private readonly IWritableOptions<AppSettings> _writableOptions;

        public DocumentTypeService(IDocumentTypeRepository documentTypeRepository, IEventService eventService,
            IWritableOptions<AppSettings> options)
        {
            _documentTypeRepository = documentTypeRepository;
            _eventService = eventService;
            _writableOptions = options;
        }

        public async Task<DocumentTypeModel> CreateAsync(DocumentTypeModel data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (string.IsNullOrEmpty(data.Name)) throw new ArgumentException(nameof(data.Name));
            if (string.IsNullOrEmpty(data.PatternNumber)) throw new ArgumentException(nameof(data.PatternNumber));

            // A new entity is built field by field, so any Id, Updated or Deleted sent by the
            // client is ignored, and Synchronized is kept only for items that arrive with an
            // ExternalId.
            var item = new DocumentTypeModel()
            {
                ExternalId = data.ExternalId,
                IntegrationId = data.IntegrationId,
                Name = data.Name,
                ShortName = data.ShortName,
                Description = data.Description,
                PatternNumber = data.PatternNumber,
                CurrentNumber = data.CurrentNumber,
                View = data.View,
                Layout = data.Layout,
                Script = data.Script,
                IsVisibleInArchive = data.IsVisibleInArchive,
                Attributes = data.Attributes,
                TemplateReportIds = data.TemplateReportIds,
                IsActual = data.IsActual,
                Created = DateTimeOffset.Now,
                Synchronized = data.ExternalId == null ? null : data.Synchronized,
            };
            item = await _documentTypeRepository.CreateAsync(item);
            // The event is added after the save, so item.Id here is the one on the object the
            // repository returned.
            await _eventService.AddAsync(EventAction.AddDocumentType, item.Id, item);

            return item;
        }

        public async Task<List<DocumentTypeModel>> ImportAsync(List<DocumentTypeModel> items)
        {
            var result = new List<DocumentTypeModel>();
            // An exception from any item stops the loop, and the items before it have already gone
            // through CreateAsync. An empty list gives an empty result.
            foreach (var item in items)
            {
                var createdItem = await CreateAsync(item);
                result.Add(createdItem);
            }
            return result;
        }

        public async Task<DocumentTypeModel> UpdateAsync(int id, DocumentTypeModel data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (string.IsNullOrEmpty(data.Name)) throw new ArgumentException(nameof(data.Name));
            if (string.IsNullOrEmpty(data.PatternNumber)) throw new ArgumentException(nameof(data.PatternNumber));

            var item = await _documentTypeRepository.GetAsync(id);
            if (item == null) throw new ObjectNotFoundException();

            // ExternalId, IntegrationId and Created are not copied, so an update never changes
            // them.
            item.Name = data.Name;
            item.ShortName = data.ShortName;
            item.Description = data.Description;
            item.PatternNumber = data.PatternNumber;
            item.CurrentNumber = data.CurrentNumber;
            item.View = data.View;
            item.Layout = data.Layout;
            item.Script = data.Script;
            item.IsActual = data.IsActual;
            item.IsVisibleInArchive = data.IsVisibleInArchive;
            item.Attributes = data.Attributes;
            item.TemplateReportIds = data.TemplateReportIds;
            item.Updated = DateTimeOffset.Now;
            // Checks the stored ExternalId, not the incoming one: a type created by hand keeps
            // Synchronized null even if the request sends a value.
            item.Synchronized = item.ExternalId == null ? null : data.Synchronized;
            item = await _documentTypeRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.UpdateDocumentType, item.Id, item);

            return item;
        }

        public async Task<DocumentTypeModel> DeleteAsync(int id, bool force)
        {
            var item = await _documentTypeRepository.GetAsync(id);
            if (item == null) throw new ObjectNotFoundException();
            // A type listed in FillingSettings.DocumentTypeIds cannot be deleted; a null list
            // means no type is listed.
            if (_writableOptions.Value.FillingSettings.DocumentTypeIds != null &&
                _writableOptions.Value.FillingSettings.DocumentTypeIds.Contains(item.Id))
            {
                throw new ExistLinkedDataException();
            }

            item.Deleted = DateTimeOffset.Now;
            item = await _documentTypeRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.DeleteDocumentType, item.Id, item);

            return item;
        }

        public async Task<GlossaryModel> SyncByIntegration(string externalId, DateTimeOffset updated,IDictionary<string, object> attributes)
        {
            // Attributes arrives as a JSON string. It is parsed into attribute models and put back
            // under the same key, so the builder receives objects. Remove comes first because Add
            // throws on an existing key, and when the key is absent an empty list is added. The
            // caller's dictionary is changed in place.
            var parsedAttributes = attributes.TryGetValue("Attributes", out var attribute) ? JsonConvert.DeserializeObject<List<DocumentAttributeModel>>((string)attribute) : new List<DocumentAttributeModel>();
            attributes.Remove("Attributes");
            attributes.Add("Attributes", parsedAttributes);
            
            // Matches by ExternalId and takes the first match.
            var existItem = await _documentTypeRepository.GetAsMinimalQueryable()
                .Where(u => u.ExternalId == externalId)
                .FirstOrDefaultAsync();
            if (existItem == null)
            {
                // Defaults that the dictionary values are laid over. Name and PatternNumber must
                // come from the attributes, or CreateAsync throws.
                var defaultItem = new DocumentTypeModel { ExternalId = externalId, Synchronized = updated, IsActual = true };
                var item = ObjectBuilder.CreateByDictionary(defaultItem, attributes);
                return await CreateAsync(item);
            }

            // A timestamp equal to the last sync means nothing changed, so null is returned with
            // no update and no event.
            if (existItem.Synchronized == updated) return null;
            // enrichItem starts from existItem, and UpdateAsync copies Synchronized from the data
            // it is given, so this line is how the new timestamp gets stored.
            existItem.Synchronized = updated;

            var enrichItem = ObjectBuilder.CreateByDictionary(existItem, attributes);
            return await UpdateAsync(existItem.Id, enrichItem);
        }
    }
}

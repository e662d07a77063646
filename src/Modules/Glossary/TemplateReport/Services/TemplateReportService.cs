/*
 * Validates and persists template reports and logs an event after each create, update or soft
 * delete. It also keeps the reports in step with an external integration. Create and update apply
 * the same checks: a non-empty name, a non-empty file name and non-empty content. Import calls
 * CreateAsync once per item. Integration sync either creates a record or updates the one found by
 * ExternalId, and skips it when the sync timestamp is unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Exceptions;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.TemplateReport.Interfaces;
using Sakura.Modules.Glossary.TemplateReport.Models;
using Sakura.Utils;

namespace Sakura.Modules.Glossary.TemplateReport.Services
{
    public class TemplateReportService : ITemplateReportService, IGlossarySynchronization
    {
        private readonly ITemplateReportRepository _templateReportRepository;
        private readonly IEventService _eventService;

        public TemplateReportService(ITemplateReportRepository templateReportRepository, IEventService eventService)
        {
            _templateReportRepository = templateReportRepository;
            _eventService = eventService;
        }


        public async Task<TemplateReportModel> CreateAsync(TemplateReportModel data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // The exception message is the property name, for example "Name", so callers can tell
            // which check failed.
            if (string.IsNullOrEmpty(data.Name))
            {
                throw new ArgumentException(nameof(data.Name));
            }

            if (string.IsNullOrEmpty(data.TemplateFilename))
            {
                throw new ArgumentException(nameof(data.TemplateFilename));
            }

            if (data.TemplateContent.Length == 0)
            {
                throw new ArgumentException(nameof(data.TemplateContent));
            }

            // A fresh object is built instead of saving data as given. Id, Updated and Deleted
            // from the input are therefore never carried over, and Created is always the server
            // time. Synchronized is kept only when the item is linked to an external record
            // through ExternalId.
            var item = new TemplateReportModel
            {
                ExternalId = data.ExternalId,
                IntegrationId = data.IntegrationId,
                Name = data.Name,
                Description = data.Description,
                TemplateFilename = data.TemplateFilename,
                TemplateContent = data.TemplateContent,
                Resource = data.Resource,
                Script = data.Script,
                IsActual = data.IsActual,
                Created = DateTimeOffset.Now,
                Synchronized = data.ExternalId != null ? data.Synchronized : null
            };

            item = await _templateReportRepository.CreateAsync(item);
            // The event is recorded after the save, so it carries the Id the repository assigned.
            await _eventService.AddAsync(EventAction.AddTemplateReport, item.Id, item);

            return item;
        }

        public async Task<List<TemplateReportModel>> ImportAsync(List<TemplateReportModel> items)
        {
            var result = new List<TemplateReportModel>();
            // Items are created in sequence, and the returned list follows input order. The first
            // failure stops the loop and leaves earlier items saved.
            foreach (var item in items)
            {
                var createdItem = await CreateAsync(item);
                result.Add(createdItem);
            }

            return result;
        }

        public async Task<TemplateReportModel> UpdateAsync(int id, TemplateReportModel data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (string.IsNullOrEmpty(data.Name))
            {
                throw new ArgumentException(nameof(data.Name));
            }
            
            if (string.IsNullOrEmpty(data.TemplateFilename))
            {
                throw new ArgumentException(nameof(data.TemplateFilename));
            }

            if (data.TemplateContent.Length == 0)
            {
                throw new ArgumentException(nameof(data.TemplateContent));
            }

            // The stored record is loaded and edited in place. Created, ExternalId and
            // IntegrationId are never taken from data.
            var item = await _templateReportRepository.GetAsync(id);
            if (item == null)
            {
                throw new ObjectNotFoundException();
            }

            item.Name = data.Name;
            item.Description = data.Description;
            if (!string.IsNullOrEmpty(data.TemplateFilename))
            {
                item.TemplateFilename = data.TemplateFilename;
                item.TemplateContent = data.TemplateContent;
            }
            item.Resource = data.Resource;
            item.IsActual = data.IsActual;
            item.Script = data.Script;

            item.Updated = DateTimeOffset.Now;
            // Synchronized follows the incoming data only when the stored record has an
            // ExternalId. Records created by hand keep it null.
            item.Synchronized = item.ExternalId != null ? data.Synchronized : null;
            item = await _templateReportRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.UpdateTemplateReport, item.Id, item);

            return item;
        }

        /// <summary>
        /// force is not read. Every delete stamps Deleted and saves through UpdateAsync, and the
        /// module's query filter then hides the row.
        /// </summary>
        public async Task<TemplateReportModel> DeleteAsync(int id, bool force)
        {
            var item = await _templateReportRepository.GetAsync(id);
            if (item == null)
            {
                throw new ObjectNotFoundException();
            }

            item.Deleted = DateTimeOffset.Now;
            item = await _templateReportRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.DeleteTemplateReport, item.Id, item);

            return item;
        }


        /// <summary>
        /// Returns the created or updated record, or null when this external version was already
        /// applied.
        /// </summary>
        public async Task<GlossaryModel?> SyncByIntegration(string externalId, DateTimeOffset updated,
            IDictionary<string, object?> attributes)
        {
            // Looks up the record linked to this external id. If none is found, the record is new
            // to this system.
            var existItem = await _templateReportRepository.GetAsMinimalQueryable().Where(u => u.ExternalId == externalId).FirstOrDefaultAsync();
            if (existItem == null)
            {
                // A new record starts as actual and carries the incoming timestamp before
                // ObjectBuilder applies the attributes. CreateAsync keeps that timestamp because
                // ExternalId is set.
                var defaultItem = new TemplateReportModel{ExternalId = externalId, Synchronized = updated, IsActual = true};
                var item = ObjectBuilder.CreateByDictionary(defaultItem, attributes);

                return await CreateAsync(item);
            }

            // An equal timestamp means this version was already applied, so null is returned and
            // no event is written.
            if (existItem.Synchronized == updated)
            {
                return null;
            }

            // The timestamp is stamped before enrichment so it is part of the source object that
            // ObjectBuilder works from. UpdateAsync then reloads the record by Id and copies
            // fields from the result.
            existItem.Synchronized = updated;
            var enrichItem = ObjectBuilder.CreateByDictionary(existItem, attributes);

            return await UpdateAsync(existItem.Id, enrichItem);
        }
    }
}

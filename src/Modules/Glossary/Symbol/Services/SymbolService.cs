/*
 * Manages glossary symbol records. Each create, update and delete goes through the repository and
 * then records a matching event through the event service. Create and update require Key, Name and
 * Script and keep Key unique by querying existing records. Copy and import both call CreateAsync,
 * so they get its validation and its event. Deletion stamps the record and saves it through the
 * repository's update rather than removing it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Glossary.Symbol.Interfaces;
using Sakura.Modules.Glossary.Symbol.Models;

namespace Sakura.Modules.Glossary.Symbol.Services
{
    public class SymbolService : ISymbolService
    {
        public SymbolService(ISymbolRepository symbolRepository, Event.Interfaces.IEventService eventService)
        {
            _symbolRepository = symbolRepository;
            _eventService = eventService;
        }

        public async Task<SymbolModel> CreateAsync(SymbolModel data)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (String.IsNullOrEmpty(data.Key)) throw new ArgumentNullException("Key");
            if (String.IsNullOrEmpty(data.Name)) throw new ArgumentNullException("Name");
            if (String.IsNullOrEmpty(data.Script)) throw new ArgumentNullException("Script");
            // Any stored symbol with the same Key blocks creation.
            var duplicates = await this._symbolRepository.GetAsync(u => u.Key == data.Key);
            if (duplicates.Count > 0) throw new Core.Exceptions.ObjectNotUniqueException(data.Key);
            // A new model is built rather than saving the input, so Id and Updated are not carried
            // over. This makes CreateAsync usable on an already stored record, as CopyAsync does.
            var add = new SymbolModel
            {
                Key = data.Key,
                Name = data.Name,
                Description = data.Description,
                IsActual = data.IsActual,
                Attributes = data.Attributes,
                Script = data.Script,
                ExternalId = data.ExternalId,
                IntegrationId = data.IntegrationId,
                Created = DateTimeOffset.Now,
                Synchronized = data.ExternalId == null ? null : data.Synchronized
            };
            add = await this._symbolRepository.CreateAsync(add);
            // The event uses the record returned by the repository, so it carries the Id the
            // repository assigned.
            await this._eventService.AddAsync(EventAction.AddSymbol, add.Id, add);
            return add;
        }

        public async Task<SymbolModel> CopyAsync(int id)
        {
            var result = await this._symbolRepository.GetAsync(id);
            if (result == null) throw new Core.Exceptions.ObjectNotFoundException();
            // For example, "alpha" becomes "alpha_copy". If "alpha_copy" already exists,
            // CreateAsync throws ObjectNotUniqueException.
            result.Key = result.Key + "_copy";
            return await this.CreateAsync(result);
        }

        public async Task<List<SymbolModel>> ImportAsync(List<SymbolModel> data)
        {
            var result = new List<SymbolModel>();
            // Items are created one at a time. If one fails, the items before it are already saved
            // and the rest are not attempted.
            foreach (var item in data)
            {
                result.Add(await this.CreateAsync(item));
            }

            return result;
        }

        public async Task<SymbolModel> UpdateAsync(int id, SymbolModel data)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (String.IsNullOrEmpty(data.Key)) throw new ArgumentNullException("Key");
            if (String.IsNullOrEmpty(data.Name)) throw new ArgumentNullException("Name");
            if (String.IsNullOrEmpty(data.Script)) throw new ArgumentNullException("Script");
            var update = await this._symbolRepository.GetAsync(id);
            if (update == null) throw new Core.Exceptions.ObjectNotFoundException();
            // The uniqueness check runs only when Key changes, so a record keeping its own Key
            // never conflicts with itself.
            if (update.Key != data.Key)
            {
                var duplicates = await this._symbolRepository.GetAsync(u => u.Key == data.Key);
                if (duplicates.Count > 0) throw new Core.Exceptions.ObjectNotUniqueException(data.Key);
            }

            // ExternalId, IntegrationId and Created are not taken from data, so an update cannot
            // change them.
            update.Key = data.Key;
            update.Name = data.Name;
            update.Description = data.Description;
            update.IsActual = data.IsActual;
            update.Attributes = data.Attributes;
            update.Script = data.Script;
            update.Updated = DateTimeOffset.Now;
            // This checks the stored ExternalId, not the incoming one.
            update.Synchronized = update.ExternalId == null ? null : data.Synchronized;
            update = await this._symbolRepository.UpdateAsync(update);
            await this._eventService.AddAsync(EventAction.UpdateSymbol, update.Id, update);
            return update;
        }

        public async Task<SymbolModel> DeleteAsync(int id, bool force = false)
        {
            var result = await _symbolRepository.GetAsync(id);
            if (result == null) throw new Core.Exceptions.ObjectNotFoundException();
            // The record is soft-deleted: only Deleted is set, and the row stays in the
            // repository.
            result.Deleted = DateTimeOffset.Now;
            result = await this._symbolRepository.UpdateAsync(result);
            await this._eventService.AddAsync(EventAction.DeleteSymbol, result.Id, result);
            return result;
        }

        private ISymbolRepository _symbolRepository;
        private Event.Interfaces.IEventService _eventService;
    }
}

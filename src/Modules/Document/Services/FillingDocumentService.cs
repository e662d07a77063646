/*
 * Manages one-off filling documents for the operator's currently open shift: creating them with
 * the next number of their type, editing their number and data, closing them, and linking or
 * unlinking operations. Each public method first requires an open operator shift. The edit, close
 * and link methods go through DocumentAccessCheck, which admits only an open document owned by
 * that shift. Each successful change is followed by an event that records the document and shift
 * details. Creation is limited to document types listed in the writable app settings.
 */
using Microsoft.EntityFrameworkCore;

using Sakura.Core.Common;
using Sakura.Core.Exceptions;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.DocumentType.Interfaces;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Shift.Managers;
using System.Globalization;

namespace Sakura.Modules.Document.Services
{
    public class FillingDocumentService : IFillingDocumentService
    {
        /// <summary>
        /// Source of the open operator shift, which every public method consults before touching
        /// data.
        /// </summary>
        private readonly ShiftManager _shiftManager;

        private readonly IDocumentRepository _documentRepository;
        private readonly IDocumentTypeRepository _documentTypeRepository;
        private readonly IOperationRepository _operationRepository;
        private readonly IEventService eventService;
        /// <summary>
        /// Create reads FillingSettings.DocumentTypeIds from these settings as the list of types
        /// allowed for filling.
        /// </summary>
        private readonly IWritableOptions<AppSettings> options;

        public FillingDocumentService(
            ShiftManager shiftManager,
            IDocumentRepository documentRepository,
            IDocumentTypeRepository documentTypeRepository,
            IOperationRepository operationRepository,
            IEventService eventService,
            IWritableOptions<AppSettings> options
        )
        {
            _shiftManager = shiftManager;

            _documentRepository = documentRepository;
            _documentTypeRepository = documentTypeRepository;
            _operationRepository = operationRepository;
            this.eventService = eventService;
            this.options = options;
        }

        /// <summary>
        /// Создание разового документа
        /// </summary>
        /// <param name="documentTypeId"></param>
        /// <returns></returns>
        public async Task<DocumentModel> Create(int documentTypeId)
        {
            if (!_shiftManager.IsOperatorShiftOpen)
            {
                throw new OperatorShiftNotOpenException();
            }

            // A missing list is treated like a type that is not in the list, and both give the
            // same not-found error.
            if (options.Value.FillingSettings.DocumentTypeIds == null)
            {
                throw new ObjectNotFoundException();
            }

            if (!options.Value.FillingSettings.DocumentTypeIds.Contains(documentTypeId))
            {
                throw new ObjectNotFoundException();
            }

            var documentType = await _documentTypeRepository.GetAsync(documentTypeId);
            if (documentType == null)
            {
                throw new ObjectNotFoundException();
            }

            // The type's format pattern is filled with its current counter, so a pattern "N-{0}"
            // with CurrentNumber 7 gives "N-7". The invariant culture keeps number formatting
            // independent of the machine locale.
            var number = string.Format(CultureInfo.InvariantCulture, documentType.PatternNumber, documentType.CurrentNumber);
            var document = await _documentRepository.CreateAsync(new DocumentModel
            {
                Number = number,
                CreatedAt = DateTimeOffset.Now,
                DocumentTypeId = documentType.Id,
                ShiftId = _shiftManager.OperatorShift.Id,
                Data = new Dictionary<string, object>()
            });

            // The counter is advanced and saved only after the document has been stored, so the
            // next Create uses the following number, 8 in the example above.
            documentType.CurrentNumber++;
            await _documentTypeRepository.UpdateAsync(documentType);

            // ShiftUser uses null-conditional access, so a missing shift or user gives a null name
            // instead of an exception.
            eventService.Add(
                EventAction.AddFillingDocument,
                new
                {
                    Id = document.Id,
                    Number = document.Number,
                    DocumentTypeId = document.DocumentTypeId,
                    DocumentTypeName = documentType.Name,
                    ShiftId = document.ShiftId,
                    ShiftUser = document.Shift?.User?.Name
                }
            );
            return document;
        }

        /// <summary>
        /// Обновление разового документа
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<DocumentModel> Update(long id, DocumentModel data)
        {
            // Throws if no shift is open, if the id is unknown, or if the document is closed or
            // belongs to another shift.
            var document = await DocumentAccessCheck(id);

            document.Number = data.Number;
            // Only the number and data are copied from the input, while type, shift and timestamps
            // stay as stored. Data is replaced as a whole rather than merged, so keys absent from
            // the input are dropped.
            document.Data = data.Data;

            document = await _documentRepository.UpdateAsync(document);
            // DocumentType is included by DocumentAccessCheck, so its name is available for the
            // event.
            eventService.Add(
                EventAction.UpdateFillingDocument,
                new
                {
                    Id = document.Id,
                    Number = document.Number,
                    DocumentTypeId = document.DocumentTypeId,
                    DocumentTypeName = document.DocumentType.Name,
                    ShiftId = document.ShiftId,
                    ShiftUser = document.Shift?.User?.Name
                }
            );
            return document;
        }

        /// <summary>
        /// Закрытие разового документа
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<DocumentModel> Close(long id)
        {
            var document = await DocumentAccessCheck(id);

            // Once ClosedAt is set, later calls through DocumentAccessCheck fail, so a closed
            // document can no longer be edited, closed again or relinked.
            document.ClosedAt = DateTimeOffset.Now;
            await _documentRepository.UpdateAsync(document);
            eventService.Add(
                EventAction.CloseFillingDocument,
                new
                {
                    Id = document.Id,
                    Number = document.Number,
                    DocumentTypeId = document.DocumentTypeId,
                    DocumentTypeName = document.DocumentType.Name,
                    ShiftId = document.ShiftId,
                    ShiftUser = document.Shift?.User?.Name
                }
            );
            return document;
        }

        /// <summary>
        /// Добавление операций к разовому документу
        /// </summary>
        /// <param name="id"></param>
        /// <param name="operationIds"></param>
        /// <returns></returns>
        public async Task<DocumentModel> AppendOperations(long id, long[] operationIds)
        {
            var document = await DocumentAccessCheck(id);

            // Ids with no matching operation are dropped here, so only the operations that are
            // found get linked and logged.
            var operations = await _operationRepository.GetAsync(u => operationIds.Contains(u.Id));
            // Links are built from the loaded operations rather than the raw ids, and the
            // repository copies only the two ids into new rows.
            var links = operations.Select(u => new DocumentOperationModel
            {
                DocumentId = id,
                OperationId = u.Id,
                Operation = u,
            });
            // The links are saved before any event is written, and one event is then written per
            // operation.
            await _documentRepository.LinkWithOperations(links);

            foreach (var operation in operations)
            {
                eventService.Add(
                    EventAction.LinkOperationToDocument,
                    new
                    {
                        DocumentId = id,
                        DocumentNumber = document.Number,
                        OperationId = operation.Id,
                        AsnId = operation.AsnId,
                        AsnName = operation.Asn.Name,
                        StartTime = operation.StartTime,
                        EndTime = operation.EndTime
                    }
                );
            }
            return document;
        }

        /// <summary>
        /// Отвязывание операций от разового документа
        /// </summary>
        /// <param name="id"></param>
        /// <param name="operationIds"></param>
        /// <returns></returns>
        public async Task<DocumentModel> RemoveOperations(long id, long[] operationIds)
        {
            var document = await DocumentAccessCheck(id);

            // Same lookup as in AppendOperations, so unknown ids are ignored.
            var operations = await _operationRepository.GetAsync(u => operationIds.Contains(u.Id));
            var links = operations.Select(u => new DocumentOperationModel
            {
                DocumentId = id,
                OperationId = u.Id,
                Operation = u,
            });
            // The repository deletes only the pairs that exist, but an event is written below for
            // every operation that was found, whether or not it had been linked.
            await _documentRepository.UnlinkOperations(links);

            foreach (var operation in operations)
            {
                eventService.Add(
                    EventAction.UnlinkOperationFromDocument,
                    new
                    {
                        DocumentId = id,
                        DocumentNumber = document.Number,
                        OperationId = operation.Id,
                        AsnId = operation.AsnId,
                        AsnName = operation.Asn.Name,
                        StartTime = operation.StartTime,
                        EndTime = operation.EndTime
                    }
                );
            }
            return document;
        }

        /// <summary>
        /// Проверка доступа к документу
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="ObjectNotFoundException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task<DocumentModel> DocumentAccessCheck(long id)
        {
            if (!_shiftManager.IsOperatorShiftOpen)
            {
                throw new OperatorShiftNotOpenException();
            }

            // Loads the document together with its type through the repository's minimal query.
            // Query filters are ignored so that a document they would hide is still found by id.
            var document = await _documentRepository
                .GetAsMinimalQueryable()
                .Include(u => u.DocumentType)
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(u => u.Id == id);

            if (document == null)
            {
                throw new ObjectNotFoundException();
            }

            // Two different refusals share one exception: the document belongs to another shift,
            // or it is already closed. A document with a null ShiftId never matches the open
            // shift's id, so it is always refused.
            if (_shiftManager.OperatorShift.Id != document.ShiftId || document.ClosedAt != null)
            {
                throw new InvalidOperationException();
            }

            return document;
        }
    }
}

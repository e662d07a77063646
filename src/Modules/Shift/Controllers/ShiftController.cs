/*
 * Lists, prints and reports shifts for any authenticated user. GetAsync and PrintAsync run the
 * same query on the shift repository, applying the request's filters and ordering and projecting
 * id, start time, end time and user name. GetAsync returns one page of that query, while
 * PrintAsync passes every matching row to ReportGenerator with the chosen template. Print renders
 * a single shift through ShiftReportGenerator. GetCurrentSession reports the operator and witness
 * shifts that ShiftManager currently holds.
 */
using HandlebarsDotNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Shift.Dto;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Shift.Models;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Modules.Shift.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ShiftController : ControllerBase
    {
        private readonly ShiftManager _shiftManager;
        private readonly IShiftRepository shiftRepository;

        private readonly ShiftReportGenerator _shiftReportGenerator;
        private readonly ReportGenerator _reportGenerator;

        public ShiftController(
            ShiftManager shiftManager,
            IShiftRepository shiftRepository,
            ShiftReportGenerator shiftReportGenerator,
            ReportGenerator reportGenerator
        )
        {
            _shiftManager = shiftManager;
            this.shiftRepository = shiftRepository;

            _shiftReportGenerator = shiftReportGenerator;
            _reportGenerator = reportGenerator;
        }

        [HttpGet]
        [Authorize]
        public async Task<ActionResult> GetAsync(
            [FromQuery] TableRequestParams tableRequestParams
        )
        {
            // Where, Order and GetPageAsync are extension methods that take the request's filter,
            // sort and paging values. The projection returns only four fields instead of whole
            // shift and user objects. The ! on User only silences compiler null warnings and does
            // not change the query.
            var shifts = await shiftRepository
                .GetAsQueryable()
                .Where(tableRequestParams.Filters)
                .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
                .Select(
                    u =>
                        new
                        {
                            u.Id,
                            u.StartTime,
                            u.EndTime,
                            UserName = u.User!.Name
                        }
                )
                .GetPageAsync(tableRequestParams.Page, tableRequestParams.Size);

            return Ok(shifts);
        }

        [HttpGet("print/{templateId}")]
        [Authorize]
        public async Task<IResult> PrintAsync(
            int templateId,
            [FromQuery] TableRequestParams tableRequestParams
        )
        {
            // Same filter, ordering and projection as GetAsync but with no paging, so every
            // matching row is loaded before rendering. Templates for this endpoint see exactly the
            // fields Id, StartTime, EndTime and UserName.
            var shifts = await shiftRepository
                .GetAsQueryable()
                .Where(tableRequestParams.Filters)
                .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
                .Select(
                    u =>
                        new
                        {
                            u.Id,
                            u.StartTime,
                            u.EndTime,
                            UserName = u.User!.Name
                        }
                )
                .ToListAsync();

            var result = await _reportGenerator.Generate(templateId, shifts);

            // The file name is fixed as Shift with no extension, and the content type comes from
            // the generator result.
            return Results.File(result.Content, result.ContentType, "Shift");
        }

        [HttpGet("{shiftId}/print/{templateId}")]
        [Authorize]
        public async Task<IResult> Print(int shiftId, int templateId)
        {
            // The generator takes the shift id first and the template id second, the reverse of
            // the order in the route.
            var result = await _shiftReportGenerator.Generate(shiftId, templateId);
            return Results.File(result.Content, result.ContentType, "Shift");
        }

        [HttpGet("current")]
        [Authorize]
        public object GetCurrentSession()
        {
            // Each field is null independently when ShiftManager has no such shift, so a caller
            // can get an operator shift, a witness shift, both or neither.
            return new
            {
                operatorShift = _shiftManager.OperatorShift is null
                    ? null
                    : new ShiftDto(_shiftManager.OperatorShift),
                witnessShift = _shiftManager.WitnessShift is null
                    ? null
                    : new ShiftDto(_shiftManager.WitnessShift)
            };
        }
    }
}

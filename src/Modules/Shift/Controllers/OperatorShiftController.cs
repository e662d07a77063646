/*
 * HTTP endpoints for users in the Operator role. Two of them open and close a shift through
 * IOperatorShiftService and return it as a ShiftDto. The third builds a report for the currently
 * open shift through ShiftReportGenerator with a chosen template. The generator's content and
 * content type are sent back as a downloaded file.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Modules.Shift.Dto;
using Sakura.Modules.Shift.Interfaces;

namespace Sakura.Modules.Shift.Controllers
{
    [Route("api/operator-shift")]
    [ApiController]
    public class OperatorShiftController : ControllerBase
    {
        private readonly IOperatorShiftService operatorShiftService;
        private readonly ShiftReportGenerator shiftReportGenerator;

        public OperatorShiftController(
            IOperatorShiftService operatorShiftService,
            ShiftReportGenerator shiftReportGenerator
        )
        {
            this.operatorShiftService = operatorShiftService;
            this.shiftReportGenerator = shiftReportGenerator;
        }

        [HttpPost]
        [Authorize(Roles = "Operator")]
        public async Task<ShiftDto?> OpenSession()
        {
            var shift = await operatorShiftService.Open();
            return new ShiftDto(shift);
        }

        [HttpPost("close")]
        [Authorize(Roles = "Operator")]
        public async Task<ShiftDto?> CloseOperatorSession()
        {
            var shift = await operatorShiftService.Close();
            // No open shift: nothing was closed.
            return shift is null ? null : new ShiftDto(shift);
        }

        [HttpGet("report/{idTemplate}")]
        [Authorize(Roles = "Operator")]
        public async Task<IResult> GenerateOperatorReport(int idTemplate)
        {
            var result = await shiftReportGenerator.GenerateByOpenShift(idTemplate);
            // The download name is fixed as OperatorShift with no extension, so the browser relies
            // on the content type the generator reports.
            return Results.File(result.Content, result.ContentType, "OperatorShift");
        }
    }
}

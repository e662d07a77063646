/*
 * HTTP endpoints for the Witness role. They open and close a witness shift and list operations
 * through IWitnessShiftService. They also render two reports directly with Handlebars. Each report
 * action takes the witness shift from ShiftManager, operations and documents from the service
 * payload, and the template bytes from the template repository. It decodes those bytes as UTF-8,
 * compiles and fills the template, and returns the resulting string rather than a file.
 */
using HandlebarsDotNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sakura.Core.Domain.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.TemplateReport.Interfaces;
using Sakura.Modules.Glossary.TemplateReport.Models;
using Sakura.Modules.Glossary.Unit.Models;
using Sakura.Modules.Glossary.User.Interfaces;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Shift.Dto;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Shift.Models;

namespace Sakura.Modules.Shift.Controllers
{
    [Route("api/witness-shift")]
    [ApiController]
    public class WitnessShiftController : ControllerBase
    {
        private readonly ShiftManager _shiftManager;
        private IWitnessShiftService witnessShiftService;

        private IShiftRepository shiftRepository;
        private IUserRepository userRepository;
        private ITemplateReportRepository templateReportRepository;

        public WitnessShiftController(
            ShiftManager shiftManager,
            IWitnessShiftService witnessShiftService,
            IShiftRepository shiftRepository,
            IUserRepository userRepository,
            ITemplateReportRepository templateReportRepository
        )
        {
            _shiftManager = shiftManager;
            this.witnessShiftService = witnessShiftService;

            this.shiftRepository = shiftRepository;
            this.userRepository = userRepository;
            this.templateReportRepository = templateReportRepository;
        }

        [HttpPost]
        [Authorize(Roles = "Witness")]
        public async Task<ShiftDto?> OpenShift()
        {
            var shift = await witnessShiftService.Open();
            return new ShiftDto(shift);
        }

        [HttpPost("close")]
        [Authorize(Roles = "Witness")]
        public async Task<ShiftDto?> CloseShift()
        {
            var shift = await witnessShiftService.Close();
            // No open shift: nothing was closed.
            return shift is null ? null : new ShiftDto(shift);
        }

        [HttpPost("operation-written-off")]
        [Authorize(Roles = "Witness")]
        public async Task<IEnumerable<OperationVerificationModel>?> OperationWrittenOff()
        {
            // Returns whatever the service produces as the JSON body, including null.
            return await witnessShiftService.OperationWrittenOff();
        }

        [HttpGet("operation-written-off/{idTemplate}")]
        [Authorize(Roles = "Witness")]
        public async Task<ActionResult<string>> GenerateProtocolOperationWrittenOff(
            int idTemplate
        )
        {
            var shift = _shiftManager.WitnessShift;

            // The payload is fetched before the checks below, so it is requested even when the
            // action ends in NotFound.
            var payload = await witnessShiftService.GetPayload();

            // Keeps only operations with no DocumentId. Where is deferred, so the filter runs only
            // when the template enumerates operations.
            var operations = payload.Operations.Where(u =>
                !u.DocumentId.HasValue
            );

            var templateReport = await templateReportRepository.GetAsync(idTemplate);

            // A missing witness shift and an unknown template id both give 404, and the caller
            // cannot tell them apart.
            if (shift is null || templateReport is null)
                return NotFound();

            // The template is decoded and compiled again on every request. Handlebars HTML-escapes
            // values written with double braces by default.
            var template = Handlebars.Compile(System.Text.Encoding.UTF8.GetString(templateReport.TemplateContent));
            // The rendered string converts implicitly to ActionResult<string>, and templates reach
            // the data under the names shift and operations.
            return template(new { shift, operations });
        }

        [HttpGet("report/{idTemplate}")]
        [Authorize(Roles = "Witness")]
        public async Task<ActionResult<string>> GenerateWitnessReport(int idTemplate)
        {
            var shift = _shiftManager.WitnessShift;

            var payload = await witnessShiftService.GetPayload();

            var templateReport = await templateReportRepository.GetAsync(idTemplate);

            if (shift is null || templateReport is null)
                return NotFound();

            var template = Handlebars.Compile(System.Text.Encoding.UTF8.GetString(templateReport.TemplateContent));
            // Unlike the written-off protocol, this report gets all payload operations and also
            // exposes payload.Documents under the name verificationProtocols.
            return template(
                new
                {
                    shift,
                    operations = payload.Operations,
                    verificationProtocols = payload.Documents
                }
            );
        }
    }
}

/*
 * At startup, loads the active units from the repository and adds each one, with its entities, to
 * the unit control service. Each unit is wrapped in its own try/catch, so one failing unit is
 * logged and skipped without stopping the others or startup.
 */
using AspNetCore.AsyncInitialization;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Glossary.Unit.Interfaces;

namespace Sakura.Modules.EntityControl;

public class UnitInitializer : IAsyncInitializer
{
    private readonly IUnitControlService _unitControlService;
    private readonly IUnitRepository _unitRepository;
    private readonly Entity.Interfaces.IEntityService _entityService;
    private readonly ILogger<UnitInitializer> _logger;

    public UnitInitializer(
        IUnitControlService unitControlService, 
        IUnitRepository unitRepository,
        Entity.Interfaces.IEntityService entityService,
        ILogger<UnitInitializer> logger)
    {
        _unitControlService = unitControlService;
        _unitRepository = unitRepository;
        _entityService = entityService;
        _logger = logger;
    }

    public async Task InitializeAsync()
    {
        var activeUnits = await _unitRepository.GetActiveUnitAsync();
        foreach (var unit in activeUnits) 
            try
            {
                // The control service is a singleton, so units added here stay available to every
                // later request.
                _unitControlService.Add(unit, unit.Entities);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; only the unit's id is logged to identify which
                // one failed.
                _logger.LogCritical(ex, $"Init unit = {unit.Id}");
            }
    }
}

/*
 * Out-task that extends the base task with a dose, operation type, algorithm and required shift,
 * plus optional limit, fuel type, car and driver links; the task repository loads most of these
 * navigations.
 */
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.Glossary.Car.Models;
using Sakura.Modules.Glossary.Driver.Models;
using Sakura.Modules.Glossary.FuelType.Models;
using Sakura.Modules.Shift.Models;

namespace Sakura.Modules.Operation.Models;

public class TaskOutModel : TaskModel
{
    public float Dose { get; set; }

    public TypeOfOperation Type { get; set; }

    public string Algorithm { get; set; }

    /// <summary>
    /// SessionId is the one required new foreign key; it points at a ShiftModel, and the repository
    /// filters on it to list tasks for a shift.
    /// </summary>
    public int SessionId { get; set; }

    public ShiftModel Session { get; set; }

    public int? LimitId { get; set; }
    
    public int? FuelTypeId { get; set; }
    
    public FuelTypeModel FuelType { get; set; }
    
    public int? CarId { get; set; }
    
    public CarModel Car { get; set; }
    
    public int? DriverId { get; set; }
    
    public DriverModel Driver { get; set; }
}

/*
 * Exposes the car glossary over HTTP under api/Car, and every action requires an authenticated
 * user. Reads go straight to the repository, while create, import, update and delete go through
 * the service, which validates the input and records events.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Glossary.Car.Interfaces;
using Sakura.Modules.Glossary.Car.Models;

namespace Sakura.Modules.Glossary.Car.Controllers;

[Route("api/[controller]")]
[ApiController]
public class CarController : ControllerBase
{
  private readonly ICarService carService;
  private readonly ICarRepository carRepository;

  public CarController(ICarService carService, ICarRepository carRepository)
  {
    this.carService = carService;
    this.carRepository = carRepository;
  }

  [HttpGet]
  [Authorize]
  public async Task<IEnumerable<CarModel>> Get()
  {
    // IsActual sorted descending puts actual cars first, then cars are ordered by Number within
    // each group.
    return await carRepository.GetAsQueryable()
      .OrderByDescending(u => u.IsActual)
      .ThenBy(u => u.Number)
      .ToListAsync();
  }

  [HttpGet("{id}")]
  [Authorize]
  public async Task<CarModel> Get(int id)
  {
    // Returns the repository result directly, without mapping a missing id to a not-found
    // response.
    return await carRepository.GetAsync(id);
  }

  [HttpPost]
  [Authorize]
  public async Task<CarModel> Post([FromBody] CarModel car)
  {
    return await carService.CreateAsync(car);
  }

  [HttpPost("import")]
  [Authorize]
  public async Task<List<CarModel>> Import([FromBody] List<CarModel> items)
  {
    // Import runs the same validation as a single POST for each item, in order.
    return await carService.ImportAsync(items);
  }

  [HttpPut("{id}")]
  [Authorize]
  public async Task<CarModel> Put(int id, [FromBody] CarModel car)
  {
    return await carService.UpdateAsync(id, car);
  }

  [HttpDelete("{id}")]
  [Authorize]
  public async Task<CarModel> Delete(int id)
  {
    // Always passes force as false; the service performs a soft delete by setting Deleted.
    return await carService.DeleteAsync(id, false);
  }
}

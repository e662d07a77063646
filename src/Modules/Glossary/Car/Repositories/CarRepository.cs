/*
 * Car repository whose data access all comes from the generic EFAsyncRepository over
 * ApplicationContext; it adds no members.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Car.Interfaces;
using Sakura.Modules.Glossary.Car.Models;

namespace Sakura.Modules.Glossary.Car.Repositories;

public class CarRepository :  EFAsyncRepository<CarModel, ApplicationContext>, ICarRepository
{
  public CarRepository(ApplicationContext context) : base(context) {}
}

/*
 * Alarm priority repository whose data access all comes from the generic EFAsyncRepository over
 * ApplicationContext; it adds no members of its own.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.AlarmPriority.Interfaces;
using Sakura.Modules.Glossary.AlarmPriority.Models;

namespace Sakura.Modules.Glossary.AlarmPriority.Repositories;

public class AlarmPriorityRepository :  EFAsyncRepository<AlarmPriorityModel, ApplicationContext>, IAlarmPriorityRepository
{
  public AlarmPriorityRepository(ApplicationContext context) : base(context) {}
}

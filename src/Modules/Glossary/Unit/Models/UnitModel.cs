/*
 * Holds a unit's stored record: its name, a polling rate that must be positive, JSON config, state
 * and type stored as strings, linked entities, and timestamps. Once Deleted is set, UnitModule's
 * query filter hides the row from every query.
 */
using Sakura.Modules.Entity.Models;
using System;
using System.Collections.Generic;

namespace Sakura.Modules.Glossary.Unit.Models
{
    public class UnitModel
    {
        public int Id { get; set; }
        public string? ExternalId { get; set; }
        public int? IntegrationId { get; set; }
        public string Name { get; set; }
        public int PollingRate { get; set; }
        public string? Config { get; set; }
        public UnitState State { get; set; }
        public UnitType Type { get; set; }
        public List<EntityModel> Entities { get; set; }
        public DateTimeOffset? Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
        public DateTimeOffset? Synchronized { get; set; }
        public DateTimeOffset? Deleted { get; set; }
    }
}

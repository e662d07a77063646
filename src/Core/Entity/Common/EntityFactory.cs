/*
 * Chooses the entity implementation for a configured model by its type and builds it with that
 * model and the service provider. Tzk maps to AsnEntity, Additive to AdditiveEntity, Paz to
 * PazEntity and ModbusRegister to ModbusRegisterEntity. Every other listed type shares
 * SimpleEntityControl.
 */
using Sakura.Core.Entity.Additive;
using Sakura.Core.Entity.Asn;
using Sakura.Core.Entity.ModbusRegister;
using Sakura.Core.Entity.Paz;
using Sakura.Core.Entity.Simple;
using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Entity.Models;

namespace Sakura.Core.Entity.Common
{
    public static class EntityFactory
    {
        /// <summary>
        /// Returns null for any type not listed, so callers must check the result before use. The
        /// constructors run inside this call, so any exception one throws for a model passes out of
        /// it.
        /// </summary>
        public static IEntity<object> GetInstance(EntityModel entity, IServiceProvider serviceProvider)
        {
            // The match is on entity.Type alone. A new EntityType value that is not added here
            // falls to the default arm and yields null rather than a compile error.
            return entity.Type switch
            {
                EntityType.Tzk => new AsnEntity(entity, serviceProvider),
                EntityType.Additive => new AdditiveEntity(entity, serviceProvider),
                EntityType.Plc => new SimpleEntityControl(entity, serviceProvider),
                EntityType.Pump => new SimpleEntityControl(entity, serviceProvider),
                EntityType.Valve => new SimpleEntityControl(entity, serviceProvider),
                EntityType.ManualValve => new SimpleEntityControl(entity, serviceProvider),
                EntityType.AnalogValve => new SimpleEntityControl(entity, serviceProvider),
                EntityType.DiscreteValve => new SimpleEntityControl(entity, serviceProvider),
                EntityType.LightSound => new SimpleEntityControl(entity, serviceProvider),
                EntityType.Flap => new SimpleEntityControl(entity, serviceProvider),
                EntityType.TrafficLights => new SimpleEntityControl(entity, serviceProvider),
                EntityType.DIO5 => new SimpleEntityControl(entity, serviceProvider),
                EntityType.Barrier => new SimpleEntityControl(entity, serviceProvider),
                EntityType.AdditiveVessel => new SimpleEntityControl(entity, serviceProvider),
                EntityType.Paz => new PazEntity(entity, serviceProvider),
                EntityType.Filter => new SimpleEntityControl(entity, serviceProvider),
                EntityType.DrainVessel => new SimpleEntityControl(entity, serviceProvider),
                EntityType.DrainByLs => new SimpleEntityControl(entity, serviceProvider),
                EntityType.ButtonKeyboard => new SimpleEntityControl(entity, serviceProvider),
                EntityType.ImpulsFlowmeter => new SimpleEntityControl(entity, serviceProvider),
                EntityType.PressEquation => new SimpleEntityControl(entity, serviceProvider),
                EntityType.OutBySignal => new SimpleEntityControl(entity, serviceProvider),
                EntityType.ModbusRegister => new ModbusRegisterEntity(entity, serviceProvider),
                EntityType.Terminal => new SimpleEntityControl(entity, serviceProvider),
                EntityType.Switch => new SimpleEntityControl(entity, serviceProvider),
                EntityType.DiscreteVessel => new SimpleEntityControl(entity, serviceProvider),
                EntityType.Deadman => new SimpleEntityControl(entity, serviceProvider),
                _ => null
            };
        }
    }
}

namespace Sakura.Core.Entity;

/// <summary>
/// Marks an entity whose fields are plain Modbus registers described by its meta.
/// </summary>
public interface IModbusRegisterEntity<out TEntityModel> : IEntity<TEntityModel>
{
}

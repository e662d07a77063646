namespace Sakura.Core.Entity.Common
{
    /// <summary>
    /// Marks whether a mapping-table property names a register of the block.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ModbusRegisterPropertyAttribute : Attribute
    {
        public ModbusRegisterPropertyAttribute(bool isRegister)
        {
            IsRegister = isRegister;
        }

        public bool IsRegister { get; }
    }
}

/*
 * Wraps a unit's primary and reserve Modbus transports behind one IModbusTransport. Every read,
 * write and open runs on the active one through Call, which rethrows any failure after switching
 * to the other transport if the active one then reports ErrorConnect. GetState switches the same
 * way when asked. Each switch closes the transport being left and records a UnitSwitchTransport
 * event with the unit's name, its id and the side now active.
 */
using Sakura.Core.Unit.Common.Transport;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Core.Unit.UniversalFilling;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Core.Entity.Common.Transport.Modbus;

/// <summary>
/// A unit's link with a reserve channel. Calls go to the active transport; when it fails (an
/// error or a lost connection) the other transport becomes active for the next calls, and the
/// switch is logged.
/// </summary>
public class ModbusWithReserveTransport : IModbusTransport
{
    private readonly IModbusTransport _primary;
    private readonly IModbusTransport _reserve;
    private readonly UnitModel _unit;
    private readonly EventManager _eventManager;
    /// <summary>
    /// Starts as the primary and changes only in Switch.
    /// </summary>
    private IModbusTransport _active;

    public ModbusWithReserveTransport(IModbusTransport primary, IModbusTransport reserve, UnitModel unit, EventManager eventManager)
    {
        _primary = primary;
        _reserve = reserve;
        _unit = unit;
        _eventManager = eventManager;
        _active = primary;
    }

    public bool IsReserveTransportActive()
    {
        return _active == _reserve;
    }

    public void Open()
    {
        Call(() => _active.Open());
    }

    public void Close()
    {
        // Close does not go through Call, so it never causes a switch and closes only the active
        // transport, not the other.
        _active.Close();
    }

    public TransportState GetState()
    {
        var state = _active.GetState();
        if (state != TransportState.ErrorConnect)
        {
            return state;
        }

        // On ErrorConnect the other side becomes active and its state is returned, with no further
        // switch even if it also reports ErrorConnect.
        Switch();
        return _active.GetState();
    }

    public void WriteRegister(ushort addr, ushort data) => Call(() => _active.WriteRegister(addr, data));

    public void WriteRegisters(ushort addr, ushort[] data) => Call(() => _active.WriteRegisters(addr, data));

    public void WriteRegisters(ushort addr, byte[] data) => Call(() => _active.WriteRegisters(addr, data));

    public ushort ReadRegister(ushort addr) => Call(() => _active.ReadRegister(addr));

    public ushort[] ReadRegisters(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null) =>
        Call(() => _active.ReadRegisters(addr, numberOfPoints, readFunction));

    public bool[] ReadCoils(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null) =>
        Call(() => _active.ReadCoils(addr, numberOfPoints, readFunction));

    private void Call(Action action)
    {
        // Adapts a void action to the generic overload; the true result is discarded.
        Call(() =>
        {
            action();
            return true;
        });
    }

    private T Call<T>(Func<T> func)
    {
        try
        {
            return func();
        }
        catch (Exception)
        {
            // The failed call is not retried: the switch only affects later calls, and a failure
            // while the link is still up keeps the same transport.
            if (_active.GetState() == TransportState.ErrorConnect)
            {
                Switch();
            }
            throw;
        }
    }

    private void Switch()
    {
        _active.Close();
        // Toggles between the two, from primary to reserve and back.
        _active = IsReserveTransportActive() ? _primary : _reserve;
        // Read after the toggle, so the event carries the side that is now active.
        _eventManager.Add(EventAction.UnitSwitchTransport,
            new { UnitName = _unit.Name, IsReserveTransportActive = IsReserveTransportActive() },
            null, _unit.Id);
    }
}

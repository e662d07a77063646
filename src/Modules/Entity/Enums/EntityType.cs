/*
 * Entity kinds with implicit int values from Controller = 0 to Deadman = 27; inserting a member
 * mid-list shifts every later value.
 */
namespace Sakura.Modules.Entity.Enums
{
	public enum EntityType
	{
		Controller,
		Plc,
		Tzk,
		Pump,
		Valve,
		ManualValve,
		AnalogValve,
		DiscreteValve,
		LightSound,
		Flap,
		TrafficLights,
		DIO5,
		Barrier,
		Additive,
		AdditiveVessel,
		Paz,
		Filter,
		DrainVessel,
		DrainByLs,
		ButtonKeyboard,
		ImpulsFlowmeter,
		PressEquation,
		OutBySignal,
		ModbusRegister,
		Terminal,
		Switch,
		DiscreteVessel,
		Deadman
	}
}

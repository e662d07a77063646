/*
 * Unit lifecycle states, implicitly numbered from Created = 0 to Stopped = 7.
 */
namespace Sakura.Core.Unit
{
	public enum StateUnit
	{
		Created = 0,
		Initialization,
		InitializationFailed,
		Execution,
		ExecutionWithoutChangingCycleCount,
		ExecutionWithError,
		Pause,
		Stopped
	}
}

/*
 * Shares its first five names and values, 0 to 4, with AsnInterceptionState but has no
 * ReleaseControl.
 */
namespace Sakura.Core.Unit
{
	public enum AsnOperation
	{
		Empty,
		InterceptionControl,
		ExternalRequestInterceptionControl,
		ConfirmExternalRequestInterceptionControl,
		DeclineExternalRequestInterceptionControl
	}
}

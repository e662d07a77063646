/*
 * Implicitly numbered int states in declaration order, from Empty = 0 through ReleaseControl = 5.
 */
namespace Sakura.Core.Entity.Asn.Enums
{
	public enum AsnInterceptionState
	{
		Empty,
		InterceptionControl,
		ExternalRequestInterceptionControl,
		ConfirmExternalRequestInterceptionControl,
		DeclineExternalRequestInterceptionControl,
		ReleaseControl
	}
}

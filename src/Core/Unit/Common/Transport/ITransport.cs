/*
 * Connection lifecycle in which Open and Close drive the link and GetState reports a
 * TransportState.
 */
namespace Sakura.Core.Unit.Common.Transport
{
	public interface ITransport
	{
		void Open();
		void Close();

		TransportState GetState();
	}
}

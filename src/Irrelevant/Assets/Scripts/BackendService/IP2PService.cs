/*
 * Sends byte messages to a UserID through a backend, with sizes capped by MaxMessageSize.
 */
namespace Irrelevant.Assets.Scripts.BackendService
{
	internal interface IP2PService
	{
		void SetBuffer(byte[] buffer);

		void Update();

		bool SendMessage(UserID receiver, byte[] msgBuffer, uint msgLength);

		int MaxMessageSize();
	}
}

/*
 * Message types exchanged between stations, the record that identifies one client handler
 * registration, and the contract of the messaging service. The service supports server handlers,
 * server relays to the other clients, sends to one or all clients, and client handlers that can
 * later be removed.
 */
namespace TellaDor.Services.Network
{
	using System;
	using TellaDor.Services.Network.Messages;
	using UnityEngine.Networking;

	/// <summary>
	/// Values run on from 100, so DEFORMABLEMESH_INITIALSTATUS is 101 and SHOVEL_LOAD_SYNC is 105;
	/// each is cast to short and used as the UNet message id.
	/// </summary>
	public enum NetMessageType : short
	{
		INSTRUCTOR_VEHICLE_NETID = 100,
		DEFORMABLEMESH_INITIALSTATUS,
		DEFORMABLEMESH_TILEMODIFIED,
		DEFORMABLEMESH_TERRAINRESET,
		MASS_VARIATION,
		SHOVEL_LOAD_SYNC
	}

	/// <summary>
	/// One client handler registration, to unregister it.
	/// </summary>
	public class NetworkMessageID
	{
		public NetMessageType Type;
		public Action<BaseNetMessage> Handler;
	}

	public interface INetworkMessageService
	{
		void RegisterServerMessageHandler(NetMessageType type, NetworkMessageDelegate handler);
		void UnRegisterServerMessageHandler(NetMessageType type);
		void RegisterServerBroadcastOthers<T>(NetMessageType type) where T : BaseNetMessage, new();
		void ServerSendMessageToClient(NetworkConnection connection, NetMessageType type, BaseNetMessage message);
		void ServerSendMessageToAll(NetMessageType type, BaseNetMessage message);
		/// <summary>
		/// The returned id is the only handle for UnRegisterClientMessageHandler, so callers must
		/// keep it.
		/// </summary>
		NetworkMessageID RegisterClientMessageHandler<T>(NetMessageType type, Action<BaseNetMessage> handler) where T : BaseNetMessage, new();
		void UnRegisterClientMessageHandler(NetworkMessageID id);
		void ClientSendMessageToServer(NetMessageType type, BaseNetMessage message);
	}
}

/*
 * UNet messaging between stations. Initialize starts a NetworkServerSimple on the configured Port
 * in Simulator mode, or connects a NetworkClient to Host and Port in Instructor mode. Replay
 * creates neither, so the null-conditional calls make registration and sending do nothing there.
 * Update pumps both every frame, so handlers run only while this component is updating. Client
 * handlers are kept in a list so several handlers can share one message type.
 */
namespace TellaDor.Services.Network
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using TellaDor.Configuration;
	using TellaDor.Services.Network.Messages;
	using TellaDor.SimulatorModes;
	using UnityEngine;
	using UnityEngine.Networking;

	/// <summary>
	/// Messages between the stations: the Simulator listens on its port, the Instructor connects to it.
	/// </summary>
	public class NetworkMessageService : MonoBehaviour, INetworkMessageService
	{
		private NetworkServerSimple server;
		private NetworkClient client;
		private readonly List<NetworkMessageID> clientHandlers = new List<NetworkMessageID>();

		// A client that disconnected leaves an empty slot.
		private IEnumerable<NetworkConnection> Connections => (server?.connections ?? new NetworkConnection[0]).Where(c => c != null);

		public void Initialize(Mode mode, IConfiguration configuration)
		{
			// int.Parse throws if the Port value is not a number, and GetValue throws if the key
			// is missing.
			int port = int.Parse(configuration.GetValue("Port"));
			if (mode == Mode.Simulator)
			{
				server = new NetworkServerSimple();
				server.Listen(port);
			}
			else if (mode == Mode.Instructor)
			{
				client = new NetworkClient();
				client.Connect(configuration.GetValue("Host"), port);
			}
		}

		private void Update()
		{
			server?.Update();
			client?.Update();
		}

		private void OnDestroy()
		{
			server?.Stop();
			client?.Disconnect();
		}

		public void RegisterServerMessageHandler(NetMessageType type, NetworkMessageDelegate handler)
		{
			server?.RegisterHandler((short)type, handler);
		}

		public void UnRegisterServerMessageHandler(NetMessageType type)
		{
			server?.UnregisterHandler((short)type);
		}

		public void RegisterServerBroadcastOthers<T>(NetMessageType type) where T : BaseNetMessage, new()
		{
			// Relays each message of this type to every connection except the one that sent it;
			// the sender does not receive its own message back.
			server?.RegisterHandler((short)type, netMsg =>
			{
				T message = netMsg.ReadMessage<T>();
				foreach (NetworkConnection connection in Connections.Where(c => c != netMsg.conn))
				{
					connection.Send((short)type, message);
				}
			});
		}

		public void ServerSendMessageToClient(NetworkConnection connection, NetMessageType type, BaseNetMessage message)
		{
			// Unlike the other members, this one does not go through the server, so it sends on
			// the given connection even without one.
			connection.Send((short)type, message);
		}

		public void ServerSendMessageToAll(NetMessageType type, BaseNetMessage message)
		{
			foreach (NetworkConnection connection in Connections)
			{
				connection.Send((short)type, message);
			}
		}

		public NetworkMessageID RegisterClientMessageHandler<T>(NetMessageType type, Action<BaseNetMessage> handler) where T : BaseNetMessage, new()
		{
			NetworkMessageID id = new NetworkMessageID { Type = type, Handler = handler };
			clientHandlers.Add(id);
			client?.RegisterHandler((short)type, netMsg =>
			{
				T message = netMsg.ReadMessage<T>();
				// Calls every handler listed for the type. The copy made by ToList lets a handler
				// unregister itself during dispatch without breaking the loop.
				foreach (NetworkMessageID registered in clientHandlers.Where(h => h.Type == type).ToList())
				{
					registered.Handler(message);
				}
			});
			return id;
		}

		public void UnRegisterClientMessageHandler(NetworkMessageID id)
		{
			clientHandlers.Remove(id);
			// The UNet handler is removed only when no other registration of the same type
			// remains.
			if (!clientHandlers.Any(h => h.Type == id.Type))
			{
				client?.UnregisterHandler((short)id.Type);
			}
		}

		public void ClientSendMessageToServer(NetMessageType type, BaseNetMessage message)
		{
			client?.Send((short)type, message);
		}
	}
}

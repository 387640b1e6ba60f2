// Stand-in for Unity's old networking (UNet), in process: a client connecting to a port finds the server
// listening on it; messages are queued and handed to the handlers on the receiver's Update.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Networking
{
    public class MessageBase
    {
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        internal MessageBase message;

        /// <summary>
        /// The receiver gets the very object that was sent, not a deserialized copy as in UNet, so
        /// later changes to it show on both sides.
        /// </summary>
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() => (TMsg)message;
    }

    public class NetworkConnection
    {
        private static int lastId;

        public readonly int connectionId = ++lastId;
        internal NetworkConnection peer;
        internal readonly Queue<NetworkMessage> inbox = new Queue<NetworkMessage>();

        public virtual bool Send(short msgType, MessageBase msg)
        {
            peer.inbox.Enqueue(new NetworkMessage { msgType = msgType, conn = peer, message = msg });
            return true;
        }

        internal static void Dispatch(Queue<NetworkMessage> inbox, Dictionary<short, NetworkMessageDelegate> handlers)
        {
            while (inbox.Count > 0)
            {
                NetworkMessage message = inbox.Dequeue();
                if (handlers.TryGetValue(message.msgType, out NetworkMessageDelegate handler))
                {
                    handler(message);
                }
            }
        }
    }

    public class NetworkServerSimple
    {
        internal static readonly Dictionary<int, NetworkServerSimple> listening = new Dictionary<int, NetworkServerSimple>();

        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        private int listenPort;

        public IList<NetworkConnection> connections => connectionList;

        public bool Listen(int serverListenPort)
        {
            listening[serverListenPort] = this;
            listenPort = serverListenPort;
            return true;
        }

        public void Stop()
        {
            listening.Remove(listenPort);
            connectionList.Clear();
        }

        internal NetworkConnection Accept(NetworkConnection clientSide)
        {
            NetworkConnection serverSide = new NetworkConnection { peer = clientSide };
            clientSide.peer = serverSide;
            connectionList.Add(serverSide);
            return serverSide;
        }

        // As UNet, a disconnected client leaves its slot empty.
        internal void Drop(NetworkConnection serverSide)
        {
            int slot = connectionList.IndexOf(serverSide);
            if (slot >= 0)
            {
                connectionList[slot] = null;
            }
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public void Update()
        {
            foreach (NetworkConnection connection in connectionList.Where(c => c != null).ToList())
            {
                NetworkConnection.Dispatch(connection.inbox, handlers);
            }
        }
    }

    public class NetworkClient
    {
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        private NetworkServerSimple server;

        public NetworkConnection connection { get; private set; }
        public bool isConnected => connection != null;

        /// <summary>
        /// The address is ignored and the connection exists at once, with no Connect message to
        /// either side's handlers, where UNet connects asynchronously and sends one; with no server
        /// on the port nothing happens.
        /// </summary>
        public void Connect(string serverIp, int serverPort)
        {
            if (NetworkServerSimple.listening.TryGetValue(serverPort, out server))
            {
                connection = new NetworkConnection();
                server.Accept(connection);
            }
        }

        /// <summary>
        /// No Disconnect message reaches the server's handlers, unlike UNet.
        /// </summary>
        public void Disconnect()
        {
            if (isConnected)
            {
                server.Drop(connection.peer);
                connection = null;
            }
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public bool Send(short msgType, MessageBase msg) => isConnected && connection.Send(msgType, msg);

        public void Update()
        {
            if (isConnected)
            {
                NetworkConnection.Dispatch(connection.inbox, handlers);
            }
        }
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            return Object.FindObjectsOfType<NetworkIdentity>().FirstOrDefault(identity => identity.netId.Value == netId.Value)?.gameObject;
        }
    }
}

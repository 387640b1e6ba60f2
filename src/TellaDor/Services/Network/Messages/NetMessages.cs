/*
 * UNet message types exchanged between stations: an empty message, bool, int and float wrappers, a
 * network identity, a shovel load with its shovel ID, and a terrain status holding a terrain id
 * with its modified vertices as bytes.
 */
namespace TellaDor.Services.Network.Messages
{
	using UnityEngine.Networking;

	public class BaseNetMessage : MessageBase
	{
	}

	public class EmptyNetMessage : BaseNetMessage
	{
	}

	public class SingleBoolNetMessage : BaseNetMessage
	{
		public bool value;
	}

	public class IntNetMessage : BaseNetMessage
	{
		public int value;

		/// <summary>
		/// The parameterless constructors are required: RegisterClientMessageHandler and
		/// RegisterServerBroadcastOthers constrain T to new() so ReadMessage&lt;T&gt; can create
		/// the message.
		/// </summary>
		public IntNetMessage()
		{
		}

		public IntNetMessage(int value)
		{
			this.value = value;
		}
	}

	public class FloatNetMessage : BaseNetMessage
	{
		public float value;

		public FloatNetMessage()
		{
		}

		public FloatNetMessage(float value)
		{
			this.value = value;
		}
	}

	public class NetIdentityNetMessage : BaseNetMessage
	{
		public NetworkInstanceId instanceId;

		public NetIdentityNetMessage()
		{
		}

		public NetIdentityNetMessage(NetworkInstanceId instanceId)
		{
			this.instanceId = instanceId;
		}
	}

	public class LoadSyncNetMessage : BaseNetMessage
	{
		public float load;
		public int shovelId;
	}

	public class AGXTerrainStatusData
	{
		public int terrainId;
		public byte[] modifiedVertices;
	}

	public class AGXTerrainStatusNetMessage : BaseNetMessage
	{
		public AGXTerrainStatusData Data;
	}
}

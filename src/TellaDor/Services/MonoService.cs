namespace TellaDor.Services
{
	using System.Linq;
	using UnityEngine;

	public delegate void ServiceReady(MonoService service);
	public delegate void ServiceInitializationFailed(MonoService service, ServiceErrorType errorType, short errorCode, string message);

	public enum ServiceErrorType
	{
		Initialization_Error
	}

	public enum AdditionalErrorCodes : short
	{
		ServiceIsAlreadyInstanced = 1
	}

	public abstract class MonoService : MonoBehaviour
	{
		public abstract string ServiceName { get; }
		public abstract event ServiceReady OnServiceReady;
		public abstract event ServiceInitializationFailed OnServiceFailed;

		public bool IsServiceReady { get; protected set; }

		/// <summary>
		/// True when another service of the same type already runs in the scene.
		/// </summary>
		protected bool CheckInstance()
		{
			return FindObjectsOfType<MonoService>().Any(service => service != this && service.GetType() == GetType() && service.IsServiceReady);
		}
	}
}

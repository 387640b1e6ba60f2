/*
 * Access to the user's vehicle model and its components, and to a remote vehicle's graphic copy.
 */
namespace TellaDor.Vehicles
{
	using UnityEngine;

	public interface IUserVehicle
	{
		GameObject Model3D { get; }
		T GetComponentInVehicle<T>();
		T[] GetComponentsInVehicle<T>();
	}

	public interface IRemoteVehicleHelper
	{
		GameObject GraphicVehicle { get; }
		T GetComponentInGraphicVehicle<T>();
	}
}

/*
 * Lets callers register an AGX rigid body with its tags and later deregister it.
 */
namespace TellaDor.Services.Algoryx
{
	using AGXUnity;

	public interface IAlgoryxCollisionsService
	{
		void RegisterDynamicRigidBody(RigidBody rigidBody, MultiTag tags);
		void DesregisterDynamicRigidBody(RigidBody rigidBody);
	}
}

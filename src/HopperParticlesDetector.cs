/*
 * Counts and removes terrain granular particles that touch this object's collision geometry,
 * checking after every forward simulation step. Initialize hooks the post-step callback and stores
 * the geometry's id, and the callback matches each particle contact against it and reports a
 * running count through CallOnMassVariation.
 */
using agxCollide;
using AGXUnity;
using AGXUnity.Collide;
using AGXUnity.Model;
using UnityEngine;
using Space = agxCollide.Space;
using Shape = AGXUnity.Collide.Shape;

public class HopperParticlesDetector : AGXParticlesDetector
{
	private agx.Uuid geometryUUID;
	private int numOfParticles;
	
	private void Start()
	{
		Initialize();
	}

	public override void Initialize()
	{
		base.Initialize();

		Simulation.Instance.StepCallbacks.PostStepForward += CheckParticlesCollisions;
		// Storing the id lets each contact be matched by a plain id comparison.
		geometryUUID = GetComponent<Shape>().GetInitialized<Shape>().NativeGeometry.getUuid();

		numOfParticles = 0;
	}

	private void CheckParticlesCollisions()
	{
		Space space = Simulation.Instance.Native.getSpace();

		foreach (agx.ParticleGeometryContactPtr pContact in space.getParticleGeometryContacts())
		{
			if (space.getGeometry(pContact.getGeometry()).getUuid().EqualWith(geometryUUID))
			{
				agx.GranularBodySystem gbs = terrain.Native.getSoilSimulationInterface().getGranularBodySystem();
				agx.ParticlePtr particle = gbs.getParticle(pContact.getParticleId());

				// A contact whose particle id is 1 removes the particle without being counted.
				if (pContact.getParticleId() == 1)
				{
					gbs.removeParticle(particle);
				}
				else
				{
					numOfParticles++;
					// The count grows from zero after Initialize, so the third counted contact
					// passes 3.
					CallOnMassVariation(numOfParticles);
					pContact.setParticleId(1);
					gbs.removeParticle(particle);
				}
			}
		}
	}
}

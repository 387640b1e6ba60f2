/*
 * Normalized control whose value follows an AnimationCurve sampled at a normalized time in 0..1.
 */
using UnityEngine;

[System.Serializable]
public class CurveControl : NormalizedControl
{
	public AnimationCurve normalizedCurve;

	private float normalizedTime;

	public void Update( float normalizedTime)
	{
		// The time is stored before the base Update, because CalculateNormalizedValue reads it.
		this.normalizedTime = normalizedTime;
		Update();
	}

	protected override float CalculateNormalizedValue()
	{
		return Evaluate(normalizedTime);
	}

	public float Evaluate( float t)
	{
		t = Mathf.Clamp01(t);
		if (normalizedCurve != null)
		{
			// A null curve yields 0.
			return Mathf.Clamp01(normalizedCurve.Evaluate(t));
		}
		return 0.0f;
	}

	public void Reset()
	{
		base.Reset();
		// An identity curve makes the value equal the time, e.g. t=0.3 gives 0.3.
		normalizedCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
		Update(0.0f);
	}
}

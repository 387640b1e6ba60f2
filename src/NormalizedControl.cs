/*
 * Abstract base keeping a 0..1 normalized value, with RawValue mapped linearly between min and
 * max; subclasses supply CalculateNormalizedValue and call Update.
 */
using UnityEngine;

[System.Serializable]
public class InputControl : NormalizedControl
{
	public float start;
	public float rate;

	public float Delta { get; protected set; }

	public override void Init()
	{
		// RawValue is not recomputed here, only on the next Update.
		NormalizedValue = start;
	}

	// Private state values
	private float input;
	private float dt;
	private float lastValue;

	public void Update( float input, float dt)
	{
		this.input = input;
		this.dt = dt;

		lastValue = RawValue;
		Update();
		// dt must be non-zero; e.g. from normalized 0.5 with input 1, rate 0.1, dt 0.5, min 0, max
		// 10, normalized goes to 0.55, raw from 5 to 5.5, Delta 1.
		Delta = (RawValue - lastValue) / dt;
	}

	protected override float CalculateNormalizedValue()
	{
		// Integrates input over time and clamps to the 0..1 range.
		return Mathf.Clamp01(NormalizedValue + input * rate * dt);
	}

	public void Reset()
	{
		base.Reset();
		start = 0;
		rate = 0.1f;
	}
}

public abstract class NormalizedControl
{
	public float min;
	public float max;

	public float NormalizedValue { get; protected set; }
	public float RawValue { get; protected set; }

	public virtual void Init() { }

	protected abstract float CalculateNormalizedValue();

	protected void Update()
	{
		float newNormalizedValue = CalculateNormalizedValue();
		SetNormalizedValue(newNormalizedValue);
	}

	private void SetNormalizedValue( float newNormalizedValue)
	{
		NormalizedValue = newNormalizedValue;
		RawValue = CalculateRawValue();
	}

	private float CalculateRawValue()
	{
		// NormalizedValue 0.25 with min 2, max 6 gives 3.
		return Mathf.Lerp(min, max, NormalizedValue);
	}

	public void Reset()
	{
		min = 0.0f;
		max = 1f;
		NormalizedValue = 0f;
		RawValue = 0f;
	}

	/// <summary>
	/// Reseting only the normalized and raw value used in the game
	/// </summary>
	public void ResetValues()
	{
		NormalizedValue = 0f;
		RawValue = 0f;
	}
}

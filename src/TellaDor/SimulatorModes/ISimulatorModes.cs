namespace TellaDor.SimulatorModes
{
	public enum Mode
	{
		Simulator,
		Instructor,
		Replay,
		// The operator's mode under the name that ShovelManager and the TM steps read.
		Simulation = Simulator
	}

	public interface ISimulatorModes
	{
		Mode Mode { get; }
	}
}

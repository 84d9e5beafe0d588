namespace Torrimex.Navsuite.CommandQueue
{
	/// <summary>
	/// Interface used to specify ICommands that can abort execution when needed.
	/// </summary>
	public interface IAbortableCommand: ICommand
	{
		/// <summary>
		/// Called from the timer thread while Execute is still running, so it must be thread-safe.
		/// </summary>
		void Abort();
	}
}

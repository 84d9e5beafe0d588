namespace Torrimex.Navsuite.CommandQueue
{
	/// <summary>
	/// Interface defining a simple Command. This command will be queued by the CommandQueue.
	/// </summary>
	public interface ICommand
	{
		/// <summary>
		/// Runs on the queue's single worker thread, one command at a time.
		/// </summary>
		object Execute();
	}
}

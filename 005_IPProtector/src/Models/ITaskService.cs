/*
 * Tracks a flag per task name that decides whether that task may execute.
 */
namespace IPProtector.Models
{
	internal interface ITaskService
	{
		/// <summary>
		/// When state is omitted, the flag for that task name is set to false.
		/// </summary>
		void Set(string executingTaskName, bool state = false);

		bool CanExecute(string executingTaskName);
	}
}

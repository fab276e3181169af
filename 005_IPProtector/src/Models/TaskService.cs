/*
 * Keeps a process-wide table of task names to allowed flags, reached through the lazily created
 * Instance. Set and CanExecute both lock the same dictionary, so a flag written on one thread is
 * read consistently on another.
 */
using System.Collections.Generic;

namespace IPProtector.Models
{
    /// <summary>
    /// One flag per task name; a name never set is not gated.
    /// </summary>
    internal class TaskService : ITaskService
    {
        private static TaskService instance;
        private readonly Dictionary<string, bool> tasks = new Dictionary<string, bool>();

        internal static TaskService Instance
        {
            get
            {
                if (instance == null)
                    instance = new TaskService();
                return instance;
            }
        }

        private TaskService() { }

        /// <summary>
        /// Because state defaults to false, calling Set(name) alone blocks that task until
        /// Set(name, true) is called.
        /// </summary>
        public void Set(string executingTaskName, bool state = false)
        {
            lock (tasks)
            {
                tasks[executingTaskName] = state;
            }
        }

        public bool CanExecute(string executingTaskName)
        {
            lock (tasks)
            {
                bool state;
                // A name that was never set makes TryGetValue fail, which gives true. After
                // Set("x") the stored false gives false, and after Set("x", true) it gives true.
                return !tasks.TryGetValue(executingTaskName, out state) || state;
            }
        }
    }
}

using System.Threading.Tasks;

namespace CoreLogic.Utilities
{
    public static class Helper
    {
        /// <summary>
        /// A null task counts as not running, so a task never started needs no check.
        /// </summary>
        public static bool TaskRunning(Task task) => task != null && !task.IsCompleted;
    }
}

using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Study.Tasks.Groups;

namespace Melmedex.Study.Tasks.Logic.Queries
{
    /// <summary>
    /// Finds task groups.
    /// </summary>
    public static class TaskGroupQueryLogic
    {
        /// <summary>The group of the current project that holds the task, or null.</summary>
        public static TaskGroup GetTaskGroupForTask(Task task)
        {
            return CurrentContext.AsQueryContext.Project.Containers
                .SelectMany(container => container.GetDataObjectsByType<TaskGroup>())
                .FirstOrDefault(taskGroup => taskGroup.HasTask(task));
        }
    }
}

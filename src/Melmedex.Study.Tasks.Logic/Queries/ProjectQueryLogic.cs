using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Tasks.Groups;

namespace Melmedex.Study.Tasks.Logic.Queries
{
    /// <summary>
    /// Finds the tasks of a project.
    /// </summary>
    public static class ProjectQueryLogic
    {
        /// <summary>The group's tasks that have no successor in the group.</summary>
        public static List<Task> FindLeafTasksInGroup(TaskGroup taskGroup)
        {
            return FindLeafTasks(taskGroup.GetTasks().ToList());
        }

        /// <summary>The project's tasks that have no successor.</summary>
        public static IEnumerable<Task> GetAllLeafTasksInProject(IQueryContext context)
        {
            return FindLeafTasks(GetAllTasksInProject(context));
        }

        /// <summary>The references to all tasks of the project.</summary>
        public static IEnumerable<DataReference> GetAllTaskReferencesInProject(IQueryContext context)
        {
            return GetAllTasksInProject(context).Select(task => task.GetDataReference()).ToList();
        }

        internal static List<Task> GetAllTasksInProject(IQueryContext context)
        {
            return context.Project.Containers.SelectMany(container => container.GetDataObjectsByType<Task>()).ToList();
        }

        private static List<Task> FindLeafTasks(List<Task> tasks)
        {
            return tasks.Where(task => !tasks.Any(other => other.Predecessors.Contains(task.GetDataReference()))).ToList();
        }
    }
}

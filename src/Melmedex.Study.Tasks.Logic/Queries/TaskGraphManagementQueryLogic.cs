using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Study.Core.ExtensionMethods;

namespace Melmedex.Study.Tasks.Logic.Queries
{
    /// <summary>
    /// Walks the graph of tasks.
    /// </summary>
    public static class TaskGraphManagementQueryLogic
    {
        /// <summary>
        /// The leaf and all tasks upstream of it, upstream first; a grouped task is given once, as its group.
        /// </summary>
        public static IEnumerable<DataReference> GetFullSimulationProcessGraph(Task leafTask)
        {
            var graph = new List<DataReference>();
            AddUpstreamFirst(leafTask, graph, new HashSet<DataReference>());
            return graph;
        }

        /// <summary>The tasks that have the task as a predecessor.</summary>
        public static IEnumerable<DataReference> GetSuccessors(IQueryContext context, DataReference task)
        {
            return ProjectQueryLogic.GetAllTasksInProject(context)
                .Where(candidate => candidate.Predecessors.Contains(task))
                .Select(successor => successor.GetDataReference())
                .ToList();
        }

        private static void AddUpstreamFirst(Task task, List<DataReference> graph, HashSet<DataReference> visited)
        {
            if (!visited.Add(task.GetDataReference()))
            {
                return;
            }

            foreach (var predecessor in task.Predecessors)
            {
                AddUpstreamFirst(predecessor.Bind<Task>(), graph, visited);
            }

            var reference = TaskGroupQueryLogic.GetTaskGroupForTask(task)?.GetDataReference() ?? task.GetDataReference();
            if (!graph.Contains(reference))
            {
                graph.Add(reference);
            }
        }
    }
}

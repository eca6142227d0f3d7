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
        /// The leaf and all tasks upstream of it, upstream first; a grouped task is given once, as its group,
        /// after all that is upstream of any of the group's tasks.
        /// </summary>
        public static IEnumerable<DataReference> GetFullSimulationProcessGraph(Task leafTask)
        {
            var graph = new List<DataReference>();
            // Entries are added after their predecessors, so the list runs upstream first. For
            // Geometry → Physics → Results, with Physics and Results grouped, the result from
            // Results is [Geometry, group].
            AddUpstreamFirst(leafTask, graph, new HashSet<DataReference>());
            return graph;
        }

        /// <summary>The tasks that have the task as a predecessor.</summary>
        public static IEnumerable<DataReference> GetSuccessors(IQueryContext context, DataReference task)
        {
            // Every task in the project is scanned, so the cost grows with the project's task
            // count.
            return ProjectQueryLogic.GetAllTasksInProject(context)
                .Where(candidate => candidate.Predecessors.Contains(task))
                .Select(successor => successor.GetDataReference())
                .ToList();
        }

        private static void AddUpstreamFirst(Task task, List<DataReference> graph, HashSet<DataReference> visited)
        {
            var taskGroup = TaskGroupQueryLogic.GetTaskGroupForTask(task);
            var reference = taskGroup?.GetDataReference() ?? task.GetDataReference();
            // The visited set holds the group reference for grouped tasks, so a group is added
            // once however many of its members are reached. Because it is marked before recursing,
            // a cycle ends here.
            if (!visited.Add(reference))
            {
                return;
            }

            // Predecessors of every group member are followed. Those inside the same group map
            // back to the group reference and return at once.
            foreach (var predecessor in (taskGroup?.GetTasks() ?? new[] { task }).SelectMany(member => member.Predecessors))
            {
                AddUpstreamFirst(predecessor.Bind<Task>(), graph, visited);
            }

            graph.Add(reference);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Tasks.Logic.Queries;

namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// A task of the study: its type, its anchor object and the tasks upstream of it.
    /// </summary>
    public class Task : DataObject
    {
        private readonly List<DataReference> _predecessors = new List<DataReference>();

        /// <summary>
        /// Creates a task of the given type over the anchor.
        /// </summary>
        public Task(DataReference anchor, IEnumerable<string> propertyTypes, string taskType)
        {
            Anchor = anchor;
            PropertyTypes = propertyTypes?.ToList() ?? new List<string>();
            TaskType = taskType;
        }

        /// <summary>The task type, the identifier of its metadata.</summary>
        public string TaskType { get; }

        /// <summary>The reference to the anchor object.</summary>
        public DataReference Anchor { get; }

        /// <summary>The property types of the task.</summary>
        public IEnumerable<string> PropertyTypes { get; }

        /// <summary>The references to the tasks directly upstream.</summary>
        public IEnumerable<DataReference> Predecessors => _predecessors;

        /// <summary>The tasks directly upstream, grouped by their task group.</summary>
        public IEnumerable<IEnumerable<Task>> PredecessorGroupsAsTasks =>
            _predecessors.Select(predecessor => predecessor.Bind<Task>()).GroupBy(TaskGroupQueryLogic.GetTaskGroupForTask).ToList();

        /// <summary>
        /// Makes the referenced task a predecessor of this one.
        /// </summary>
        public void AddPredecessor(DataReference predecessor)
        {
            if (!_predecessors.Contains(predecessor))
            {
                _predecessors.Add(predecessor);
            }
        }
    }
}

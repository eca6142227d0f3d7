using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Core.ExtensionMethods;

namespace Melmedex.Study.Tasks.Groups
{
    /// <summary>
    /// A group of tasks of one task group type.
    /// </summary>
    public class TaskGroup : DataObject, IEnumerable<Task>
    {
        private readonly List<DataReference> _taskReferences = new List<DataReference>();

        /// <summary>
        /// Creates an empty group of the given type.
        /// </summary>
        public TaskGroup(string taskGroupType)
        {
            TaskGroupType = taskGroupType;
        }

        /// <summary>The identifier of the group's metadata.</summary>
        public string TaskGroupType { get; }

        /// <summary>
        /// Puts the task in the group.
        /// </summary>
        public void Add(Task task)
        {
            _taskReferences.Add(task.GetDataReference());
        }

        /// <summary>
        /// Takes the task out of the group.
        /// </summary>
        public void Remove(Task task)
        {
            _taskReferences.Remove(task.GetDataReference());
        }

        /// <summary>The tasks of the group.</summary>
        public IEnumerable<Task> GetTasks()
        {
            return _taskReferences.Select(reference => reference.Bind<Task>()).ToList();
        }

        /// <summary>Whether the task is in the group.</summary>
        public bool HasTask(Task task)
        {
            return HasTask(task.GetDataReference());
        }

        /// <summary>Whether the referenced task is in the group.</summary>
        public bool HasTask(DataReference taskReference)
        {
            return _taskReferences.Contains(taskReference);
        }

        public IEnumerator<Task> GetEnumerator()
        {
            return GetTasks().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

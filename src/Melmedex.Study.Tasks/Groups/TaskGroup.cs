using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Common.Pattern;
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

    /// <summary>
    /// What a task group type is; the host registers one per type.
    /// </summary>
    public class TaskGroupMetadata
    {
        /// <summary>The group type's identifier.</summary>
        public string TaskGroupIdentifier { get; set; }

        /// <summary>The long display name.</summary>
        public string LongDisplayName { get; set; }

        /// <summary>The short display name, if any.</summary>
        public string ShortDisplayName { get; set; }

        /// <summary>The task types of the group.</summary>
        public IEnumerable<string> TaskIdentifiers { get; set; } = new List<string>();

        /// <summary>The task types of the group that take input from outside it.</summary>
        public IEnumerable<string> InputTaskIdentifiers { get; set; } = new List<string>();

        /// <summary>The task types of the group that hand output outside it.</summary>
        public IEnumerable<string> OutputTaskIdentifiers { get; set; } = new List<string>();

        /// <summary>The connections the group makes between its tasks.</summary>
        public IEnumerable<TaskConnection> TaskConnections { get; set; } = new List<TaskConnection>();

        /// <summary>Lists of upstream task types of which the group takes only one.</summary>
        public IEnumerable<IEnumerable<string>> InputProvidersThatAreRestrictedToOneInput { get; set; } =
            new List<IEnumerable<string>>();

        /// <summary>The expected update duration of each task type of the group.</summary>
        public Dictionary<string, double> ExpectedTaskDurations { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// The share of 100 of each task type, in proportion to its expected duration.
        /// </summary>
        public Dictionary<string, double> TaskUpdatePercentageDictionary()
        {
            var totalDuration = ExpectedTaskDurations.Values.Sum();
            return ExpectedTaskDurations.ToDictionary(entry => entry.Key, entry => entry.Value * 100.0 / totalDuration);
        }
    }

    /// <summary>
    /// A connection between two task types.
    /// </summary>
    public class TaskConnection
    {
        /// <summary>The upstream task type.</summary>
        public string UpstreamTaskIdentifier { get; set; }

        /// <summary>The downstream task type.</summary>
        public string DownstreamTaskIdentifier { get; set; }
    }

    /// <summary>
    /// The registered task group metadata.
    /// </summary>
    public class TaskGroupRepository : Repository<TaskGroupRepository, TaskGroupMetadata>
    {
        /// <summary>The metadata of the group type, null when none is registered.</summary>
        public TaskGroupMetadata GetTaskGroupMetadata(string taskGroupIdentifier)
        {
            return Items.FirstOrDefault(metadata => metadata.TaskGroupIdentifier == taskGroupIdentifier);
        }
    }
}

using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Study.Tasks.Groups
{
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
}

using System.Linq;
using Melmedex.Study.Common.Pattern;

namespace Melmedex.Study.Tasks.Groups
{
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

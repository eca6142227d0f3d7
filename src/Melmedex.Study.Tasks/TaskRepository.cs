using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Common.Pattern;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;

namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// The registered task metadata.
    /// </summary>
    public class TaskRepository : Repository<TaskRepository, TaskMetadata>
    {
        /// <summary>The metadata of the task type, null when none is registered.</summary>
        public static TaskMetadata GetTaskMetadata(string taskIdentifier)
        {
            return Instance.Items.FirstOrDefault(metadata => metadata.TaskMetadataIdentifier == taskIdentifier);
        }

        /// <summary>The metadata of the referenced task.</summary>
        public static TaskMetadata GetTaskMetadata(DataReference taskReference)
        {
            return GetTaskMetadata(taskReference.Bind<Task>());
        }

        /// <summary>The metadata of the task.</summary>
        public static TaskMetadata GetTaskMetadata(Task task)
        {
            return GetTaskMetadata(task.TaskType);
        }

        /// <summary>The metadata of the container's task.</summary>
        public static TaskMetadata GetTaskMetadata(DataObjectContainer taskContainer)
        {
            return GetTaskMetadata(TaskContainerHelper.GetTaskForContainer(taskContainer));
        }
    }
}

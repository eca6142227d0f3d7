using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;

namespace Melmedex.Study.Tasks.ProjectSchematicIntegration
{
    /// <summary>
    /// Names task containers and finds their tasks.
    /// </summary>
    public static class TaskContainerHelper
    {
        /// <summary>The container type of the task type.</summary>
        public static string GenerateTaskContainerType(string taskMetadataIdentifier)
        {
            return "Melmedex.Study.Addin.Addin:Task:" + taskMetadataIdentifier;
        }

        /// <summary>The container's task.</summary>
        public static Task GetTaskForContainer(DataObjectContainer container)
        {
            return container.GetDataObjectsByType<Task>().First();
        }

        /// <summary>The task of the referenced container of the current project.</summary>
        public static Task GetTaskForContainer(DataContainerReference containerReference)
        {
            return GetTaskForContainer(CurrentContext.AsQueryContext.Project.GetContainer(containerReference));
        }

        /// <summary>The container's task; false when it holds none.</summary>
        public static bool TryGetTaskForContainer(DataObjectContainer container, out Task task)
        {
            task = container.GetDataObjectsByType<Task>().FirstOrDefault();
            return task != null;
        }
    }
}

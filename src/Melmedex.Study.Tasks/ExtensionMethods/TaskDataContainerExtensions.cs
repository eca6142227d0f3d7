using System.Linq;
using Melmedex.Addins.Infrastructure.DataTransfer;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Input;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Output;

namespace Melmedex.Study.Tasks.ExtensionMethods
{
    /// <summary>
    /// Extensions of task containers.
    /// </summary>
    public static class TaskDataContainerExtensions
    {
        /// <summary>
        /// Adds the objects that move the task's data: a provider of its output, its input connections and
        /// its connection bookkeeping.
        /// </summary>
        public static void AddDataTransferManagementObjectsToContainer(this TaskDataContainer container, TaskMetadata taskMetadata)
        {
            if (!string.IsNullOrEmpty(taskMetadata.Output))
            {
                container.AddDataObject(new TaskDataTransferProvider(taskMetadata.Output));
            }

            if (taskMetadata.Inputs.Any())
            {
                container.AddDataObject(new ContainerInputConnections());
            }

            container.AddDataObject(new TaskContainerConnections());
        }
    }
}

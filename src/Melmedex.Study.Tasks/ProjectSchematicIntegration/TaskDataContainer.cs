using Melmedex.Core.DataModel.DataObjects;

namespace Melmedex.Study.Tasks.ProjectSchematicIntegration
{
    /// <summary>
    /// The container of a task component.
    /// </summary>
    public class TaskDataContainer : DataObjectContainer
    {
        /// <summary>
        /// Creates a container of the given type.
        /// </summary>
        public TaskDataContainer(string containerType)
            : base(containerType)
        {
        }
    }
}

using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.ProjectSchematic;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.Study.Core.State;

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

    /// <summary>
    /// Turns a task's anchor states into its component state.
    /// </summary>
    public static class TaskStateToComponentStateMapper
    {
        /// <summary>
        /// Invalid or not supported: attention required; data needed or stale: update required;
        /// partially up to date and up to date as they are.
        /// </summary>
        public static ComponentState MapState(ValidationState validationState, GeneratedDataState generatedDataState)
        {
            if (validationState != ValidationState.Valid)
            {
                return new ComponentState(State.AttentionRequired);
            }

            switch (generatedDataState)
            {
                case GeneratedDataState.UpToDate:
                    return new ComponentState(State.UpToDate);
                case GeneratedDataState.PartiallyUpToDate:
                    return new ComponentState(State.PartiallyUpToDate);
                default:
                    return new ComponentState(State.UpdateRequired);
            }
        }
    }
}

using System;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.Locale;
using Melmedex.ProjectSchematic.Data;
using Melmedex.Study.Common;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Gui;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Tasks.ExtensionMethods;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer;

namespace Melmedex.Study.Tasks.Logic
{
    /// <summary>
    /// Utility and assistance methods to create containers for tasks that are created
    /// by dragging a Task Component template from the ProjectSchematic toolbox onto the Schematic view.
    /// </summary>
    public static class TaskComponentCreationHelper
    {
        // ReSharper disable once InconsistentNaming
        internal static bool IsTaskContainerType(string containerType)
        {
            // This is a prefix test with the default comparison. A null containerType throws.
            return containerType.StartsWith("Melmedex.Study.Addin.Addin:Task");
        }

        /// <summary>
        /// Creates a task container and task for
        /// </summary>
        /// <param name="context">The context to use to create the container.</param>
        /// <param name="componentName">The name to give the component.</param>
        /// <param name="componentTemplate">The component template reference to use when creating the task container.</param>
        /// <returns>The newly created <see cref="TaskDataContainer"/>.</returns>
        public static TaskDataContainer CreateContainerAndTaskForComponent(
            IFullContext context,
            string componentName,
            DataReference componentTemplate)
        {
            // The task is created last because it needs both the container and the anchor's
            // reference.
            var taskMetadata = GetTaskMetadataForTemplate(componentTemplate);
            var createdTaskContainer = CreateAndInitializeTaskContainer(context, componentName, taskMetadata);
            var anchor = CreateTaskAnchorObject(taskMetadata);
            CreateNewTaskInContainer(createdTaskContainer, anchor, taskMetadata);
            return createdTaskContainer;
        }

        /// <summary>
        /// Creates a TaskDataContainer and initializes it with DataTransferObjects
        /// </summary>
        /// <param name="context">The context to use to create the container.</param>
        /// <param name="containerName">The name of the container.</param>
        /// <param name="taskMetadata">The task metadata.</param>
        /// <returns>The newly created <see cref="TaskDataContainer"/>.</returns>
        /// <exception cref="ApplicationException">Thrown if the container could not be created.</exception>
        public static TaskDataContainer CreateAndInitializeTaskContainer(IFullContext context, string containerName, TaskMetadata taskMetadata)
        {
            // The container type is derived from the metadata identifier, not from the component
            // name.
            var taskDataContainer = new TaskDataContainer(TaskContainerHelper.GenerateTaskContainerType(taskMetadata.TaskMetadataIdentifier));
            var containerReference = context.Project.AddContainer(taskDataContainer, taskMetadata.TaskMetadataIdentifier, "TaskContainerMagicKey");
            // A null reference means the project did not add the container. The error names the
            // component, not the metadata.
            if (containerReference == null)
            {
                throw new ApplicationException(Message.Format("Could not create container for {0} Task.", containerName));
            }

            using (containerReference.TakeWriteLockIfNecessary())
            {
                // Data transfer objects are added under the container's write lock, before any
                // exposed outputs exist.
                taskDataContainer.AddDataTransferManagementObjectsToContainer(taskMetadata);
            }

            // The optional exposed-output creation runs after the lock is released.
            taskMetadata.CreateExposedOutputObjectsMethod?.Invoke(taskDataContainer);

            return taskDataContainer;
        }

        /// <summary>
        /// Gets the task metadata for the given template.
        /// </summary>
        /// <param name="template">The template that will be used to create the task.</param>
        /// <returns>The metadata for the task whose task container type the specified template is compatible with.</returns>
        public static TaskMetadata GetTaskMetadataForTemplate(DataReference template)
        {
            // The template name is read under the template container's read lock.
            string componentTemplateName = string.Empty;
            using (template.Container.TakeReadLockIfNecessary())
            {
                componentTemplateName = template.Bind<ComponentTemplateEntity>().Name;
            }

            // A missing name is reported before the repository lookup, which would otherwise find
            // nothing.
            if (string.IsNullOrEmpty(componentTemplateName))
            {
                throw new InvalidOperationException(
                    $"Unable to obtain component template name for component template {template}");
            }

            // First throws when no metadata identifier equals the template name.
            return TaskRepository.Instance.Items.First(metadata => metadata.TaskMetadataIdentifier == componentTemplateName);
        }

        /// <summary>
        /// Performs steps that should happen after an anchor object is created.
        /// </summary>
        /// <param name="taskMetadata">The task metadata for the task whose anchor object was created.</param>
        /// <param name="anchor">The created anchor object.</param>
        public static void PerformPostAnchorObjectCreationSteps(TaskMetadata taskMetadata, UserObject anchor)
        {
            // The following is a slight of hand to prevent Workbench from switching the view to a view that the designer probably
            // won't be able to see (because there is no associated Task Component template in the Toolbox). This allows us to
            // have a better designer experience while still using Workbench's View => Component paradigm.
            if (taskMetadata.PropertyTypes.Contains(anchor.TypeString))
            {
                // This applies only when the anchor's type is one of the task's property types.
                UserObjectNavigationManager.GetNavigationManager().RegisterObjectNotNavigable(anchor);
            }
        }

        private static void CreateNewTaskInContainer(
            TaskDataContainer createdTaskContainer,
            UserObject anchor,
            TaskMetadata taskMetadata)
        {
            using (createdTaskContainer.ContainerReference.TakeWriteLockIfNecessary())
            {
                var task = TaskLifetimeManagement.CreateTask(
                    createdTaskContainer,
                    anchor.GetDataReference(),
                    taskMetadata.PropertyTypes,
                    taskMetadata.TaskMetadataIdentifier);
                // ShortDisplayName is used when set; otherwise LongDisplayName is used.
                task.DisplayText = string.IsNullOrEmpty(taskMetadata.ShortDisplayName) ? taskMetadata.LongDisplayName :
                    taskMetadata.ShortDisplayName;
            }
        }

        private static UserObject CreateTaskAnchorObject(TaskMetadata taskMetadata)
        {
            var asimDataContainer = DataContainerHelper.GetASimDataContainer();
            UserObject anchor;
            using (asimDataContainer.ContainerReference.TakeWriteLockIfNecessary())
            {
                // The anchor is created under the simulation of the ASim data container while that
                // container is write-locked.
                anchor = CreationFactory.CreateEntity(taskMetadata.AnchorObjectType, asimDataContainer.Database.Simulation);
            }

            // Post-creation steps run after the write lock is released.
            PerformPostAnchorObjectCreationSteps(taskMetadata, anchor);

            return anchor;
        }
    }
}

using System.Collections.Generic;

using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.Locale;
using Melmedex.Core.ProgressMonitoring;
using Melmedex.Study.Common.Pattern;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.Adapters;

namespace Melmedex.Study.Tasks.Logic.Groups
{
    /// <summary>
    /// This class identifies functionality relate to the coordination of operations across task leaf nodes present within
    /// a group.
    /// </summary>
    public static class TaskGroupLeafTaskOperationHelper
    {
        /// <summary>
        /// This method iterates the leaf tasks across a given task group and invokes the specified update delegate with an estimated progress value based on the expected duration of each task type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="progressMonitor">The progress monitor.</param>
        /// <param name="taskGroupReference">The leaf task group reference.</param>
        /// <param name="projectSchematicCommandAdapter">The project schematic command adapter.</param>
        /// <param name="projectSchematicQueryHelper">The project schematic query helper.</param>
        /// <param name="leafTaskDelegate">The operation to perform on each task.</param>
        public static void PerformGivenOperationOnLeafTasksInGroup(
            IProtectedContext context,
            IProgressMonitor progressMonitor,
            DataReference taskGroupReference,
            ProjectSchematicCommandAdapter projectSchematicCommandAdapter,
            TaskProjectSchematicQueryLogic projectSchematicQueryHelper,
            LeafTaskDelegate leafTaskDelegate)
        {
            // The total is 100 units, so each value from TaskUpdatePercentageDictionary is taken
            // as a percentage of the whole group update.
            progressMonitor.BeginTask(Message.Format("Updating..."), 100.0);

            // These flags are set by the handlers below and checked only between leaf tasks, so a
            // task that is already running is allowed to finish before the loop stops.
            bool wasCancelled = false;
            bool wasInterrupted = false;

            ProgressCancelledHandler updateCancelledHandler = monitor => wasCancelled = true;
            ProgressInterruptedHandler updateInterruptedHandler = monitor => wasInterrupted = true;

            try
            {
                // The handlers are attached inside the try so that the finally always detaches
                // them and the monitor keeps no reference to these closures.
                progressMonitor.ProgressCancelled += updateCancelledHandler;
                progressMonitor.ProgressInterrupted += updateInterruptedHandler;

                TaskGroup taskGroup = taskGroupReference.Bind<TaskGroup>();
                TaskGroupMetadata taskGroupMetadata = Repository<TaskGroupRepository, TaskGroupMetadata>.Instance.GetTaskGroupMetadata(
                    taskGroup.TaskGroupType);

                // Every leaf task type must have an entry here; a missing type makes the
                // dictionary indexer below throw KeyNotFoundException.
                Dictionary<string, double> percentageOfTotalProgressAllocatedToEachTaskType = taskGroupMetadata.TaskUpdatePercentageDictionary();

                List<Task> leafTasks = ProjectQueryLogic.FindLeafTasksInGroup(taskGroup);
                foreach (Task leafTask in leafTasks)
                {
                    if (wasCancelled || wasInterrupted)
                    {
                        // Returning still runs the finally, so EndTask is called on cancellation
                        // too.
                        return;
                    }

                    leafTaskDelegate(
                        context,
                        progressMonitor.CreateSubProgressMonitor(percentageOfTotalProgressAllocatedToEachTaskType[leafTask.TaskType]),
                        leafTask.GetDataReference(),
                        projectSchematicCommandAdapter,
                        projectSchematicQueryHelper);
                }
            }
            finally
            {
                progressMonitor.ProgressCancelled -= updateCancelledHandler;
                progressMonitor.ProgressInterrupted -= updateInterruptedHandler;
                // EndTask runs on every exit: normal completion, cancellation, or an exception
                // thrown by a delegate.
                progressMonitor.EndTask();
            }
        }
    }
}

using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Locale;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.IoC.AimDependencyResolver;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Utilities;

namespace Melmedex.Study.Tasks.Logic
{
    public static class TaskLifetimeManagement
    {
        /// <summary>
        /// Creates a task object in the specified container.
        /// </summary>
        /// <param name="container">The container in which to create the task - the container must not be shared.</param>
        /// <param name="anchor">The anchor RFO of the task [optional]</param>
        /// <param name="propertyTypes">The property types of the task [optional]</param>
        /// <param name="taskType">The type of the task [optional]</param>
        /// <returns>The newly created task object.</returns>
        public static Task CreateTask(
            DataObjectContainer container,
            DataReference anchor,
            IEnumerable<string> propertyTypes,
            string taskType)
        {
            // The anchor may be null. Such a task is not cached, and a null container is passed on
            // when the data groups are cleared.
            var task = new Task(anchor, propertyTypes, taskType);
            using (container.ContainerReference.TakeWriteLockIfNecessary())
            {
                container.AddDataObject(task);
            }

            // The task is cached only after it has been added to its container.
            TaskCacheClient.Instance.AddToCache(anchor, task);

            DataContainerHelper.ClearASimDataContainerDataGroups(anchor?.Container, task);

            return task;
        }

        /// <summary>
        /// Deletes a task object.
        /// </summary>
        /// <param name="task">The task to be deleted.</param>
        public static void DeleteTask(Task task)
        {
            // Exposed outputs are deleted first, while the task is still in its group and
            // container.
            var metadata = TaskRepository.GetTaskMetadata(task.Container);
            metadata?.DeleteExposedOutputObjectsMethod?.Invoke(task);

            var taskGroup = TaskGroupQueryLogic.GetTaskGroupForTask(task);
            taskGroup?.Remove(task);

            // Reports are cleared on every design point, not only the active one.
            Resolver.Resolve<ReportGenerator>().ClearReportForTaskOnAllDesignPoints(task);
            TaskCacheClient.Instance.RemoveFromCache(task.Anchor);
            // The anchor's container reference is read before the task object is deleted.
            var anchorContainerRef = task.Anchor?.Container;
            using (task.Container.ContainerReference.TakeWriteLockIfNecessary())
            {
                task.Container.DeleteDataObject(task);
            }

            //Since this container no longer exists, we cannot access it through the project.
            //Thus we need to clear the data groups manually through the container where tasks' anchor was,
            //Even if the anchor has been deleted itself
            DataContainerHelper.ClearASimDataContainerDataGroups(anchorContainerRef, task);
        }

        /// <summary>
        /// Duplicates a task and anchor.
        /// </summary>
        /// <param name="metadata">The metadata of the task type.</param>
        /// <param name="sourceTask">The task to duplicate.</param>
        /// <param name="containerForDuplicateTask">The container to store the new task. This database must not be shared.</param>
        /// <returns>The duplicated task.</returns>
        public static Task DuplicateTask(TaskMetadata metadata, Task sourceTask, DataObjectContainer containerForDuplicateTask)
        {
            Task targetTask;
            // The source task must have an anchor that binds to a UserObject.
            var anchor = sourceTask.Anchor.Bind<UserObject>();
            // Data group events stay suppressed for the whole duplication, including the final
            // notification.
            using (new DataGroupEventsSuppressor(anchor.Database.Container))
            {
                UserObject duplicatedAnchor;
                Dictionary<DataReference, DataReference> oldPathToNewPathMapping;

                //  We need to suppress any query cancel behavior while the duplication is occurring.
                using (new SecondaryActionSuppressor(anchor.Database))
                {
                    // We need to suppress the scope changed event so that the time stamps will get updated
                    // for the task 
                    using (new ScopeChangedEventSuppressor(Singleton<ScopeChangedEventSuppressorSemaphore>.Instance))
                    {
                        using (sourceTask.Anchor.Container.TakeWriteLockIfNecessary())
                        {
                            // The mapping from old to new references filled here is passed to
                            // NotifyOnObjectDuplicated below.
                            duplicatedAnchor = anchor.DuplicateRecursively(
                                anchor.GetParentForCurrentPath(),
                                false,
                                metadata.ContainerTypesToNotDuplicateRecursively,
                                out oldPathToNewPathMapping);
                        }
                    }
                }

                // When the anchor could not be duplicated, no task is created and null is
                // returned.
                if (duplicatedAnchor == null)
                {
                    return null;
                }

                //The duplication of the object triggers a time stamping of new Task with the marked as duplicated behavior.
                //However, we want to the new task upon creation to not be marked as duplicated.
                //Thus, those two actions need to be broken apart.
                using (sourceTask.Container.ContainerReference.TakeWriteLockIfNecessary())
                {
                    // CreateTask takes the write lock on the target container itself.
                    targetTask = CreateTask(
                        containerForDuplicateTask,
                        duplicatedAnchor.GetDataReference(),
                        sourceTask.PropertyTypes,
                        sourceTask.TaskType);
                    // The number is chosen from the tasks present now, which already include the
                    // new task with its source text.
                    DuplicateDisplayText(sourceTask.DisplayText, targetTask);

                    // !!! do not add code to this using block, put it after !!!
                    foreach (var predecessor in sourceTask.Predecessors)
                    {
                        // Only predecessors are copied. Tasks that depend on the source do not
                        // gain the copy as a predecessor.
                        targetTask.AddPredecessor(predecessor);
                    }
                }

                // Fire the change event after the duplicated Task has been added and it's predecessors have been set
                // so that the timestamp propagation will be up to date.
                anchor.GetDataReference().FireScopeChanged(anchor.GetType(), MethodInfo.GetCurrentMethod().Name);

                using (sourceTask.Anchor.Container.TakeWriteLockIfNecessary())
                {
                    // Notification comes last, after the new task and its predecessors exist.
                    UserObject.NotifyOnObjectDuplicated(anchor, duplicatedAnchor, oldPathToNewPathMapping);
                }
            }

            return targetTask;
        }

        /// <summary>
        /// Duplicates the display text of a task.
        /// </summary>
        /// <param name="sourceDisplayText">The source display text.</param>
        /// <param name="targetTask">The target task.</param>
        public static void DuplicateDisplayText(string sourceDisplayText, Task targetTask)
        {
            // The pattern is built from the source text, so only names that share it are counted.
            var regex = new Regex(ObjectDuplicator.GetDuplicateNumericRegex(sourceDisplayText));
            int maxId = 0;

            //Find the maximum duplicate numeral (if the format is My_Duplicate_#) at the end of the display text
            foreach (var taskReference in ProjectQueryLogic.GetAllTaskReferencesInProject(targetTask.Container.WriteContext))
            {
                Task currentTask;
                using (taskReference.Container.TakeReadLockIfNecessary())
                {
                    // Each task is bound through the current query context while its own container
                    // is read-locked.
                    currentTask = CurrentContext.AsQueryContext.Project.Bind<Task>(taskReference);
                }
                foreach (Match match in regex.Matches(currentTask.DisplayText))
                {
                    if (match.Groups.Count > 1)
                    {
                        int id;
                        // A numeric capture raises the maximum. A capture that does not parse adds
                        // one to it instead.
                        if (int.TryParse(match.Groups[1].Value, out id))
                        {
                            if (id > maxId)
                            {
                                maxId = id;
                            }
                        }
                        else
                        {
                            maxId += 1;
                        }
                    }
                }
            }

            // The copy takes the number after the highest one found. With numbers 1 and 3 in use
            // it gets 4; with no match it gets 1.
            maxId += 1;

            //Set the display text of the target task
            targetTask.DisplayText = ObjectDuplicator.FormatDisplayText(sourceDisplayText, maxId);
        }
    }
}

/*
 * Maintains the TaskOutput object that lists a task's output objects inside the task's container.
 * Adding finds or lazily creates the TaskOutput, taking the first one of that type in the
 * container, and appends objects not already present. Removal finds the task from the first object
 * being deleted and drops every matching output entry. The UserObject overload of the add method
 * resolves the task containing the anchor and forwards to the Task overload. Container writes take
 * the container's write lock when needed.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Common;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Utilities;

namespace Melmedex.Study.Tasks.Logic
{
    public static class TaskOutputManagement
    {
        /// <summary>
        /// Removes a task output associated with a Task object.
        /// </summary>
        public static void RemoveObjectReferencesFromOutputOfTask(List<UserObject> objectsBeingDeleted)
        {
            if (objectsBeingDeleted == null || objectsBeingDeleted.Count == 0)
            {
                return;
            }

            // The task is found from the first object only, and only that task's TaskOutput is
            // searched for all of the objects.
            var anchorsContainer = UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(objectsBeingDeleted.First());

            if (anchorsContainer is null)
            {
                return;
            }

            var taskOutput = anchorsContainer.Container.GetDataObjectsByType<TaskOutput>().FirstOrDefault();
            if (taskOutput is null)
            {
                return;
            }

            List<OutputObjectData> associatedOutputObjects = new List<OutputObjectData>();
            foreach (var objOutputToRemove in objectsBeingDeleted)
            {
                foreach (var outObj in taskOutput.OutputObjects)
                {
                    // Entries are matched by reference identity and collected first, then removed
                    // in a separate pass, so OutputObjects is not modified while it is being
                    // enumerated.
                    if (ReferenceEquals(outObj.OutputObject, objOutputToRemove))
                    {
                        using (taskOutput.Container.ContainerReference.TakeWriteLockIfNecessary())
                        {
                            associatedOutputObjects.Add(outObj);
                        }
                    }
                }
            }

            using (taskOutput.Container.ContainerReference.TakeWriteLockIfNecessary())
            {
                foreach (var associatedOutput in associatedOutputObjects)
                {
                    taskOutput.OutputObjects.Remove(associatedOutput);
                }
            }
        }

        public static void AddObjectsToOutputOfTask(UserObject taskAnchorObject, IEnumerable<UserObject> objectsToAdd)
        {
            if ((taskAnchorObject == null))
            {
                return;
            }
            // If no task contains the anchor, the Task overload receives null and returns without
            // changes.
            AddObjectsToOutputOfTask(UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(taskAnchorObject), objectsToAdd);
        }

        public static void AddObjectsToOutputOfTask(Task task, IEnumerable<UserObject> objectsToAdd)
        {
            // A null task, a null sequence or an empty sequence adds nothing and creates no
            // TaskOutput.
            if ((task == null) || (objectsToAdd == null) || (!objectsToAdd.Any()))
            {
                return;
            }

            var taskOutput = GetOrCreateTaskOutput(task);
            if (taskOutput == null)
            {
                return;
            }

            foreach (var item in objectsToAdd)
            {
                // Objects already in AllOutputObjects are skipped, so adding the same object twice
                // leaves a single entry.
                if (!taskOutput.AllOutputObjects.Contains(item))
                {
                    taskOutput.AddOutputObject(item);
                }
            }
        }

        public static TaskOutput GetOrCreateTaskOutput(Task task)
        {
            if (task == null)
            {
                return null;
            }
            var container = task.Container;
            // Only the first TaskOutput in the container is used. One is created under the write
            // lock when none exists, so the result is null only for a null task.
            var taskOutput = container.GetDataObjectsByType<TaskOutput>().FirstOrDefault();
            if (taskOutput == null)
            {
                using (container.ContainerReference.TakeWriteLockIfNecessary())
                {
                    taskOutput = new TaskOutput();
                    container.AddDataObject(taskOutput);
                }
            }
            return taskOutput;
        }
    }
}

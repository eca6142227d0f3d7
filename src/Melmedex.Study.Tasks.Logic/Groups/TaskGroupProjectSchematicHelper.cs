using System;
using System.Collections.Generic;
using System.Linq;

using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Common.Pattern;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Utilities.Collections;
using JetBrains.Annotations;

namespace Melmedex.Study.Tasks.Logic.Groups
{
    /// <summary>
    /// This class interprets Project Schematic related information in terms of available Task Group capabilities.
    /// </summary>
    public class TaskGroupProjectSchematicHelper
    {
        /// <summary>
        /// Gets the list of task group identifiers which represent all enabled task groups.
        /// </summary>
        /// <returns>The enabled task group identifiers.</returns>
        [Pure]
        [NotNull]
        public static IEnumerable<string> GetEnabledTaskGroupIdentifiers()
        {
            // This is a deferred query, so the repository is read again each time the result is
            // enumerated. Every registered group counts as enabled, because nothing is filtered
            // here.
            return Repository<TaskGroupRepository, TaskGroupMetadata>.Instance
                                                                     .Select(metadata => metadata.TaskGroupIdentifier);
        }

        /// <summary>
        /// Gets the long display name for the task group identifier provided.
        /// </summary>
        /// <param name="taskGroupIdentifier">The task group identifier.</param>
        /// <returns>The long display name.</returns>
        /// <exception cref="System.InvalidOperationException">There is no task group which matches the identifier {taskGroupIdentifier}.</exception>
        [Pure]
        [NotNull]
        public static string GetLongDisplayNameForTaskGroup(string taskGroupIdentifier)
        {
            // This is a linear search, and the first match wins if two entries share an
            // identifier.
            TaskGroupMetadata metadata = Repository<TaskGroupRepository, TaskGroupMetadata>.Instance.FirstOrDefault(x => x.TaskGroupIdentifier == taskGroupIdentifier);
            if (metadata == null)
            {
                // An unknown identifier throws rather than returning null, which keeps the NotNull
                // contract.
                throw new InvalidOperationException($"There is no task group which matches the identifier {taskGroupIdentifier}.");
            }

            return metadata.LongDisplayName;
        }

        /// <summary>
        /// Gets the short display name for the task group identifier provided. If the task group metadata indicates that no short name has been provided,
        /// the long display name is returned instead.
        /// </summary>
        /// <param name="taskGroupIdentifier">The task group identifier.</param>
        /// <returns>The short display name.</returns>
        /// <exception cref="System.InvalidOperationException">There is no task group which matches the identifier {taskGroupIdentifier}.</exception>
        [Pure]
        [NotNull]
        public static string GetShortDisplayNameForTaskGroup(string taskGroupIdentifier)
        {
            TaskGroupMetadata metadata = Repository<TaskGroupRepository, TaskGroupMetadata>.Instance.FirstOrDefault(x => x.TaskGroupIdentifier == taskGroupIdentifier);
            if (metadata == null)
            {
                throw new InvalidOperationException($"There is no task group which matches the identifier {taskGroupIdentifier}.");
            }

            // Only null falls back to the long name; an empty short name is returned as it is.
            return metadata.ShortDisplayName ?? metadata.LongDisplayName;
        }

        /// <summary>
        /// Gets all tasks in the supplied task group which may potentially accept some inputs.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns>The list of tasks which may accept inputs.</returns>
        [Pure]
        [NotNull]
        public static IEnumerable<Task> GetTasksWhichAcceptInput(TaskGroup group)
        {
            // A fresh list is returned. An empty group, or one with no matching task types, gives
            // an empty list, never null.
            List<Task> tasksWhichMayAcceptInput = new List<Task>();

            TaskGroupMetadata metadata = Repository<TaskGroupRepository, TaskGroupMetadata>.Instance.GetTaskGroupMetadata(group.TaskGroupType);

            // Order follows group.GetTasks(), and every task of a listed type is included,
            // including duplicates of the same type.
            foreach (Task task in group.GetTasks())
            {
                if (metadata.InputTaskIdentifiers.Contains(task.TaskType))
                {
                    tasksWhichMayAcceptInput.Add(task);
                }
            }

            return tasksWhichMayAcceptInput;
        }

        /// <summary>
        /// Gets all tasks in the supplied task group which may provide some inputs.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns>The list of tasks which may provide inputs.</returns>
        [Pure]
        [NotNull]
        public static IEnumerable<Task> GetTasksWhichProvideOutput(TaskGroup group)
        {
            // This mirrors GetTasksWhichAcceptInput but matches against OutputTaskIdentifiers.
            List<Task> tasksWhichMayProvideOutput = new List<Task>();

            TaskGroupMetadata metadata = Repository<TaskGroupRepository, TaskGroupMetadata>.Instance.GetTaskGroupMetadata(group.TaskGroupType);

            foreach (Task task in group.GetTasks())
            {
                if (metadata.OutputTaskIdentifiers.Contains(task.TaskType))
                {
                    tasksWhichMayProvideOutput.Add(task);
                }
            }

            return tasksWhichMayProvideOutput;
        }

        /// <summary>
        /// Gets <b>available</b> downstream task groups based on a given upstream task, paying heed to
        /// the given container. We are able to infer what downstream tasks can be <i>legally</i> connected, but
        /// it requires us to inspect the graph of components that are already present. The behavior of this method
        /// may seem strange if you're not used to its parameters referring to <i>proposals</i> for the graph before
        /// they are actually enacted. This is by design, as calling code will likely need to consider inputs that
        /// may be provided but are not yet residing anywhere in the graph.
        /// </summary>
        /// <param name="upstreamTaskReference">The upstream task reference.</param>
        /// <param name="possibleDownstreamConsumerTaskIdentifiers">The possible downstream consumer task identifiers which are not yet present in the system but will be present when the operation is committed.</param>
        /// <returns>The available task group identifiers.</returns>
        [Pure]
        [NotNull]
        public static IEnumerable<string> GetAvailableDownstreamTaskGroupsBasedOnContext(
            DataReference upstreamTaskReference,
            IEnumerable<string> possibleDownstreamConsumerTaskIdentifiers)
        {
            // The proposed consumer types are first filtered against the existing graph. The types
            // that remain are then mapped to groups that list any of them as an input task.
            return GetTaskGroupsWhichHaveInputTasksOfTheGivenTypes(
                TaskProjectSchematicHelper.FilterPossibleNewDownstreamConsumers(
                    upstreamTaskReference,
                    possibleDownstreamConsumerTaskIdentifiers,
                    false));
        }

        /// <summary>
        /// Gets <b>available</b> downstream task groups based on a given upstream task, paying heed to
        /// the given container. We are able to infer what downstream tasks can be <i>legally</i> connected, but
        /// it requires us to inspect the graph of components that are already present. This method is
        /// slightly special in that it checks task groups in general.
        /// </summary>
        /// <param name="possibleInputTasks">The possible consumers which may use the input tasks.</param>
        /// <returns>The available task group identifiers.</returns>
        /// <seealso cref="GetAvailableDownstreamTaskGroupsBasedOnContext"/>
        [Pure]
        [NotNull]
        public static IEnumerable<string> GetTaskGroupsWhichHaveInputTasksOfTheGivenTypes(IEnumerable<string> possibleInputTasks)
        {
            // The input is materialised once, so a lazily evaluated sequence is not re-enumerated
            // for every group. Duplicate identifiers collapse here.
            Set<string> possibleInputTasksAsSet = new Set<string>(possibleInputTasks);

            List<string> taskGroupIdentifiersWhichAreAvailable = new List<string>();
            foreach (string taskGroupIdentifier in GetEnabledTaskGroupIdentifiers())
            {
                // Metadata is looked up by identifier for each enabled group, so every identifier
                // from GetEnabledTaskGroupIdentifiers must resolve through GetTaskGroupMetadata.
                IEnumerable<string> intersectionBetweenGroupInputAndGivenInputs =
                    Repository<TaskGroupRepository, TaskGroupMetadata>.Instance
                                                                      .GetTaskGroupMetadata(taskGroupIdentifier)
                                                                      .InputTaskIdentifiers.Intersect(possibleInputTasksAsSet);

                // One shared identifier is enough for a group to qualify; for example, a group
                // with inputs {A, B} matches when given {B, C}. An empty input yields no groups.
                if (intersectionBetweenGroupInputAndGivenInputs.Any())
                {
                    taskGroupIdentifiersWhichAreAvailable.Add(taskGroupIdentifier);
                }
            }

            // The order follows the repository's enumeration order.
            return taskGroupIdentifiersWhichAreAvailable;
        }

        /// <summary>
        /// Gets <b>available</b> upstream targets based on a given downstream consumer, paying heed to
        /// the given container. We are able to infer what upstream providers can be <i>legally</i> connected, but
        /// it requires us to inspect the graph of components that are already present. The behavior of this method
        /// may seem strange if you're not used to its parameters referring to <i>proposals</i> for the graph before
        /// they are actually enacted. This is by design, as calling code will likely need to consider inputs that
        /// may be consumed but are not yet residing anywhere in the graph.
        /// </summary>
        /// <param name="downstreamTaskReference">The downstream consumer's reference.</param>
        /// <param name="possibleUpstreamProviderTaskIdentifiers">The task identifiers which may be connected as upstream proviers.</param>
        /// <returns>The available task group identifiers.</returns>
        [Pure]
        [NotNull]
        public static IEnumerable<string> GetAvailableUpstreamTaskGroupsBasedOnContext(DataReference downstreamTaskReference, IEnumerable<string> possibleUpstreamProviderTaskIdentifiers)
        {
            // This is the upstream counterpart: the proposed providers are filtered first, then
            // groups are matched by their output task identifiers.
            return GetTaskGroupsWhichHaveOutputTasksOfTheGivenTypes(
                TaskProjectSchematicHelper.FilterPossibleNewUpstreamProviders(
                    downstreamTaskReference,
                    possibleUpstreamProviderTaskIdentifiers,
                    false));
        }

        /// <summary>
        /// Gets <b>available</b> downstream task groups based on a given setup of upstream task groups. We are able to
        /// infer what downstream tasks can be <i>legally</i> connected, but
        /// it requires us to inspect the graph of components that are already present. This method is
        /// slightly special in that it checks task groups in general.
        /// </summary>
        /// <param name="possibleOutputTasks">The possible providers which may yield the specified input tasks.</param>
        /// <returns>The available task group identifiers.</returns>
        [Pure]
        [NotNull]
        public static IEnumerable<string> GetTaskGroupsWhichHaveOutputTasksOfTheGivenTypes(IEnumerable<string> possibleOutputTasks)
        {
            // The input is materialised once for the same reason as in
            // GetTaskGroupsWhichHaveInputTasksOfTheGivenTypes.
            Set<string> possibleOutputTasksAsSet = new Set<string>(possibleOutputTasks);

            List<string> taskGroupIdentifiersWhichAreAvailable = new List<string>();
            foreach (string taskGroupIdentifier in GetEnabledTaskGroupIdentifiers())
            {
                IEnumerable<string> intersectionBetweenGroupInputAndGivenInputs =
                    Repository<TaskGroupRepository, TaskGroupMetadata>.Instance.GetTaskGroupMetadata(taskGroupIdentifier)
                                                                      .OutputTaskIdentifiers.Intersect(possibleOutputTasksAsSet);

                if (intersectionBetweenGroupInputAndGivenInputs.Any())
                {
                    taskGroupIdentifiersWhichAreAvailable.Add(taskGroupIdentifier);
                }
            }

            return taskGroupIdentifiersWhichAreAvailable;
        }

        /// <summary>
        /// Determines whether this task group has a completely upstream task which is interrupted.
        /// </summary>
        /// <param name="taskGroupReference">The task group reference.</param>
        /// <returns>True is there is an upstream task which is interrupted.</returns>
        [Pure]
        public static bool HasUpstreamInterruptedTask(DataReference taskGroupReference)
        {
            // Any() cannot shorten the search, because the full set is built before it is
            // returned.
            return GetUpstreamInterruptedTasks(taskGroupReference).Any();
        }

        /// <summary>
        /// Determines whether this task group has a completely upstream task which is interrupted.
        /// </summary>
        /// <param name="taskGroupReference">The task group reference.</param>
        /// <returns>The upstream interrupted tasks (if any).</returns>
        [Pure]
        public static IEnumerable<DataReference> GetUpstreamInterruptedTasks(DataReference taskGroupReference)
        {
            // Only interrupted tasks outside the group are reported; the group's own tasks are
            // left out.
            return RecursivelyGetInterruptedTasks(taskGroupReference, new TaskProjectSchematicQueryLogic(), false);
        }

        /// <summary>
        /// Determines whether this task group has a completely upstream task which is interrupted.
        /// </summary>
        /// <param name="taskGroupReference">The task group reference.</param>
        /// <returns>The upstream interrupted tasks (if any).</returns>
        [Pure]
        public static IEnumerable<DataReference> GetUpstreamInterruptedTasksIncludingGivenTaskGroup(DataReference taskGroupReference)
        {
            // Also reports the group's own tasks whose component state is Interrupted.
            return RecursivelyGetInterruptedTasks(taskGroupReference, new TaskProjectSchematicQueryLogic(), true);
        }

        /// <summary>
        /// Gets the interrupted tasks.
        /// </summary>
        /// <param name="taskGroupReference">The task group reference.</param>
        /// <param name="projectSchematicQueryHelper">The project schematic query helper.</param>
        /// <param name="includeGivenTaskGroup">If true, include any interrupted tasks found in the given task group.</param>
        /// <returns>The references for interrupted tasks.</returns>
        internal static IEnumerable<DataReference> RecursivelyGetInterruptedTasks(DataReference taskGroupReference, TaskProjectSchematicQueryLogic projectSchematicQueryHelper, bool includeGivenTaskGroup)
        {
            // For each task in the group, its upstream interrupted tasks are gathered. Tasks
            // belonging to the group itself are dropped, so links inside the group never count as
            // upstream.
            TaskGroup taskGroup = taskGroupReference.Bind<TaskGroup>();

            // The HashSet removes tasks that are reached from more than one member of the group.
            HashSet<DataReference> interruptedTaskReferences = new HashSet<DataReference>();

            foreach (Task task in taskGroup)
            {
                interruptedTaskReferences.UnionWith(projectSchematicQueryHelper.GetUpstreamInterruptedTasks(task.GetDataReference(), true).Where(upstreamInterruptedTask => !taskGroup.HasTask(upstreamInterruptedTask)));
            }
            
            // In this mode the group's own task states are never examined.
            if (!includeGivenTaskGroup)
            {
                return new DataReferenceSet(interruptedTaskReferences);
            }
            
            foreach (Task task in taskGroup)
            {
                // The group's own tasks are judged by their component state directly, since the
                // upstream query results above excluded them.
                if (TaskProjectSchematicHelper.GetComponentStateForTask(task.Container).State == ProjectSchematic.State.Interrupted)
                {
                    interruptedTaskReferences.Add(task.GetDataReference());
                }
            }

            return new DataReferenceSet(interruptedTaskReferences);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melmedex.Core.Commands;
using Melmedex.Core.Data;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Locale;
using Melmedex.Core.Messaging.Commands;
using Melmedex.Core.Messaging.MessageStorage;
using Melmedex.ProjectSchematic;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.Study.Common.Pattern;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Commands;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Messaging;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.Adapters;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Input;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Output;
using Melmedex.Study.Tasks.Logic.Groups;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Utilities;
using Melmedex.Addins.Infrastructure.DataTransfer;
using ReadOnlyDictionaryOfLists =
    Melmedex.Utilities.Collections.ReadOnlyDictionary<string, System.Collections.Generic.List<Melmedex.Core.DataModel.ProjectSystem.DataContainerReference>>;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.IoC;
using Melmedex.Study.Common;
using Melmedex.Core.DataModel.DataContainers;

namespace Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration
{
    /// <summary>
    ///     <para>
    ///         Helper class for converting Task methods to component methods and determining component states.
    ///     </para>
    /// </summary>
    public static class TaskProjectSchematicHelper
    {
        #region Refresh

        /// <summary>
        ///     Calls the Refresh methods of the <see cref="TaskMetadata" /> for a task in response to the
        ///     ProjectSchematic RefreshComponentCommand
        /// </summary>
        /// <param name="consumingTaskContainer">The <see cref="DataObjectContainer" /> for the task</param>
        /// <param name="taskMetadata">The <see cref="TaskMetadata" /> for the task</param>
        /// <param name="modifiedUpstreamContainers">
        ///     The upstream containers that were removed as inputs to this source
        ///     container
        /// </param>
        public static void CallRefreshForTask(DataObjectContainer consumingTaskContainer, TaskMetadata taskMetadata,
            SourceContainerDictionary modifiedUpstreamContainers)
        {
            // Set by either refresh path below. The solver state provider is told about the
            // refresh only when at least one refresh method actually ran.
            var refreshCalled = false;

            #region RemoveStaleInputConnections

            var taskContainerConnectionsForContainer =
                consumingTaskContainer.GetDataObjectsByType<TaskContainerConnections>().FirstOrDefault();
            if (taskContainerConnectionsForContainer != null &&
                taskContainerConnectionsForContainer.RemovedUpstreamOutputInformation.Any())
            {
                // Refresh for removed connections gets no upstream outputs, an empty provider id
                // and connectionRemoved = true. The scope therefore carries only the removed
                // upstream outputs.
                CallRefreshMethodWithCorrectContainerLock(
                    taskMetadata,
                    CreateTaskScope(consumingTaskContainer, null, null, Guid.Empty,
                        taskContainerConnectionsForContainer.RemovedUpstreamOutputInformation, true));

                // CreateTaskScope copies the removed-output list into the scope eagerly, so
                // clearing it here, after the refresh, does not empty the scope that was passed
                // in.
                taskContainerConnectionsForContainer.ClearRemovedUpstreamNonTaskUpstreamOutputInformation();
                refreshCalled = true;
            }

            #endregion

            #region RefreshStaleInputConnections

            var containerInputConnections =
                consumingTaskContainer.GetDataObjectsByType<ContainerInputConnections>().FirstOrDefault();
            if (containerInputConnections != null)
            {
                // One refresh per input connection whose provider container is listed under that
                // connection's transfer type. Connections whose type has no entry are skipped, and
                // a provider feeding several connections causes several refreshes.
                foreach (var inputConnection in containerInputConnections.BuildConnectionSet())
                    if (modifiedUpstreamContainers.TryGetValue(inputConnection.DataTransferType,
                            out var modifiedContainerList))
                        if (modifiedContainerList.Contains(inputConnection.UpstreamProviderDataContainer))
                        {
                            CallRefreshMethodWithCorrectContainerLock(taskMetadata,
                                GetTaskScopeForUpstreamContainer(consumingTaskContainer, inputConnection));
                            refreshCalled = true;
                        }
            }

            #endregion

            if (refreshCalled)
            {
                // The notification runs under a write lock on the anchor's own container, which is
                // taken separately from any lock held during the refresh calls.
                var rootObject = TaskContainerHelper.GetTaskForContainer(consumingTaskContainer).Anchor.Bind<UserObject>();

                using (ContainerLockHelper.TakeWriteLockIfNecessary(rootObject.Container.ContainerReference))
                {
                    SolverManager.SolverManagerClient.Instance.StateProvider.HandleTaskRefreshed(rootObject);
                }
            }
        }

        #endregion

        #region Clean

        /// <summary>
        ///     Calls the Clean methods of the <see cref="TaskMetadata" /> for a task in response to the
        ///     ProjectSchematic CleanComponentCommand
        /// </summary>
        /// <param name="taskContainerToClean">The <see cref="DataObjectContainer" /> for the task</param>
        /// <param name="taskMetadata">The <see cref="TaskMetadata" /> for the task</param>
        /// <param name="modifiedUpstreamContainers">
        ///     The upstream containers that were removed as inputs to this source
        ///     container
        /// </param>
        public static void CallCleanForTask(DataObjectContainer taskContainerToClean, TaskMetadata taskMetadata,
            SourceContainerDictionary modifiedUpstreamContainers)
        {
            //Delete all outputs from the task output then add a new task output
            ResetTaskOutputObject(taskContainerToClean);

            // Clean resets the task output before building the scope, so the clean method never
            // sees outputs from the previous run.
            var allInputsObjectForTask = GetCombinedTaskScopeForContainer(taskContainerToClean);

            // The metadata decides whether the clean method needs the anchor container
            // write-locked before it is called. The method itself is the same in both branches.
            if (taskMetadata.CleanMethodRequiresWriteLockBeforeCalling)
                using (ContainerLockHelper.TakeWriteLockIfNecessary(allInputsObjectForTask.GetAnchorObject().Container
                    .ContainerReference))
                {
                    taskMetadata.CleanMethod(allInputsObjectForTask);
                }
            else
                taskMetadata.CleanMethod(allInputsObjectForTask);
        }

        #endregion

        /// <summary>
        ///     Calls the Update method of the TaskType corresponding to the ContainerToUpdate in response to the
        ///     ProjectSchematic UpdateComponentCommand
        /// </summary>
        /// <param name="containerToUpdate">The container for the Task</param>
        /// <param name="taskMetadata">The <see cref="TaskMetadata" /> for the task</param>
        /// <param name="dynamicCommandContainer">
        ///     The <see cref="IDynamicCommandContainer" /> for the task's
        ///     endpoint's <see cref="IDynamicCommand" />s
        /// </param>
        /// <param name="onProgress">The action called to handle progress events</param>
        public static void CallUpdateForTask(DataObjectContainer containerToUpdate, TaskMetadata taskMetadata,
            IDynamicCommandContainer dynamicCommandContainer, Action<ProgressEventArgs> onProgress)
        {
            #region Messaging Setup

            // With the feature enabled, messages from other sources survive the update, and only
            // the sources cleared explicitly below are reset. With it disabled, every message is
            // cleared first.
            if (!Features.Current.GetFeatureState("ASim.SaveMessagesDuringTaskUpdate").IsEnabled)
                // clear all messages before execution
                ClearMessagesBySourceCommand.InvokeAndWait(null, ClearMessagesOption.IncludingProblems);

            //We need to create a new TaskOutput, which will be hooked up as the TransferDataObject of the task's localized TransferDataObject after the refresh
            //We do it here because target localization is now taking place after the update call, so the previous simulation setting objects are no longer usable
            var taskOutput = ResetAndReturnTaskOutputObject(containerToUpdate);

            // The combined scope is built after the task output is reset. Each input connection
            // here invokes RetrieveData on its upstream provider.
            var allInputsObjectForTask = GetCombinedTaskScopeForContainer(containerToUpdate);
            var rootObject = allInputsObjectForTask.GetAnchorObject();
            ClearMessagesBySourceCommand.InvokeAndWait(rootObject.GetDataReference(),
                ClearMessagesOption.IncludingProblems);
            // A physics definition keeps its own list of objects that carry messages. Their
            // messages are cleared and then the list itself is emptied, so the next update starts
            // from an empty list.
            if (rootObject is PhysicsDefinition pd)
            {
                foreach (var objectWithMessages in pd.GetObjectsThatHaveAssociatedMessages())
                    ClearMessagesBySourceCommand.InvokeAndWait(objectWithMessages,
                        ClearMessagesOption.IncludingProblems);
                pd.ClearObjectsThatHaveAssociatedMessages();
            }
            ClearMessagesBySourceCommand.InvokeAndWait(
                TaskProjectSchematicQueryLogic.GetComponentReferenceForTask(TaskContainerHelper.GetTaskForContainer(containerToUpdate)),
                ClearMessagesOption.IncludingProblems);

            ClearMessagesBySourceCommand.InvokeAndWait(containerToUpdate.ContainerReference, ClearMessagesOption.IncludingProblems);

            // First() throws if the anchor's container maps to no ProjectSchematic component.
            ClearMessagesBySourceCommand.InvokeAndWait(
                Melmedex.Study.IoC.AimDependencyResolver.Resolver.Resolve<ProjectSchematicQueryAdapter>().GetComponentsForContainer(
                    rootObject.Container.ContainerReference).First(), ClearMessagesOption.IncludingProblems);

            // This lock is on the anchor database's container, not on the anchor's own container
            // used by the other locks.
            using (CurrentContext.AsWriteContext.ContainerWriteLock(rootObject.Database.Container.ContainerReference))
            {
                rootObject.ClearOutputMessagesForThisAndAllChildren();
            }
            #endregion

            // The update method only queues dynamic commands here. They run later, and only when
            // the resulting state is UpToDate or PartiallyUpToDate; on any other outcome they are
            // discarded unrun.
            var dynamicCommandInvocations = new List<Action>();

            //Actually call the method
            if (taskMetadata.UpdateMethodRequiresWriteLockBeforeCalling)
                using (ContainerLockHelper.TakeWriteLockIfNecessary(allInputsObjectForTask.GetAnchorObject().Container
                    .ContainerReference))
                {
                    taskMetadata.UpdateMethod(allInputsObjectForTask, dynamicCommandInvocations,
                        dynamicCommandContainer, onProgress);
                }
            else
                taskMetadata.UpdateMethod(allInputsObjectForTask, dynamicCommandInvocations,
                    dynamicCommandContainer, onProgress);

            // The state is read after the update method returns, so it reflects what the update
            // produced rather than the state before the call.
            var provisionalState = TaskProjectSchematicHelper.GetComponentStateForTask(containerToUpdate).State;

            // An interrupt or abort answered by a dynamic command, with the task not at least
            // partially up to date, ends the update quietly. No exception is thrown, no output
            // objects are added, the queued dynamic commands are dropped and the transfer object
            // is not re-pointed.
            if ((CurrentContext.AsQueryContext.HasMatchingData("DynamicCommandRespondedToInterrupt",
                     true) ||
                 CurrentContext.AsQueryContext.HasMatchingData("DynamicCommandRespondedToAbort",
                     true)) &&
                provisionalState != State.PartiallyUpToDate && provisionalState != State.UpToDate)
                //If we're still running and the state is now incomplete - we're just waiting for the other tasks to finish
                return;

            // Any state other than UpToDate or PartiallyUpToDate (including Unknown or
            // not-up-to-date states) ends in a UserReadableFailureException, which lists the
            // anchor's problem objects.
            switch (provisionalState)
            {
                case State.UpToDate:
                case State.PartiallyUpToDate:
                    //If the update was fully or partially successful, set up the task's output
                    foreach (var addOutputObjectMethod in taskMetadata.AddOutputObjectsMethods)
                        addOutputObjectMethod(taskOutput, allInputsObjectForTask.GetAnchorObject());

                    // the AddOutputObjectsMethods might have surfaced objects so notify
                    CurrentContext.AsWriteContext.EventManager.FireScopeChanged(typeof(TaskProjectSchematicHelper), MethodBase.GetCurrentMethod().Name);

                    // Dynamic commands run only after the output objects are added and the
                    // scope-changed event has fired, so they see the populated task output.
                    foreach (var dynamicCommandInvocation in dynamicCommandInvocations) dynamicCommandInvocation();

                    // The post task generated data method only runs if the Update's final status was success
                    if (!string.IsNullOrEmpty(taskMetadata.Output))
                    {
                        // First() throws if the container holds no data object of the metadata's
                        // Output type. The write lock is taken on that object's container, which
                        // need not be the task container.
                        var transferDataObject = containerToUpdate.GetDataObjectsByType(taskMetadata.Output).First();
                        using (ContainerLockHelper.TakeWriteLockIfNecessary(transferDataObject.Container
                                   .ContainerReference))
                        {
                            transferDataObject.SetProperty("TransferDataObject",
                                taskOutput.GetDataReference());
                        }
                    }

                    break;
                default:
                    throw new UserReadableFailureException(
                        CreateMessageForCallUpdateForTaskExceptions(containerToUpdate, taskMetadata));
            }
        }

        #region Component State Queries

        /// <summary>
        ///     Gets the <see cref="ComponentState" /> struct for the task corresponding to the container
        /// </summary>
        /// <param name="containerForTask">The <see cref="DataObjectContainer" /> for the task</param>
        /// <returns>The <see cref="ComponentState" /> struct for the task</returns>
        public static ComponentState GetComponentStateForTask(DataObjectContainer containerForTask)
        {
            var task = TaskContainerHelper.GetTaskForContainer(containerForTask);
            var componentState = TaskStateToComponentStateMapper.MapState(
                TaskQueryLogic.GetValidationState(task),
                TaskQueryLogic.GetGeneratedDataState(task));

            return componentState;
        }

        /// <summary>
        ///     Gets the <see cref="ComponentState" /> struct for the task corresponding to the container
        /// </summary>
        /// <param name="containerReferenceForTask">The <see cref="DataContainerReference" /> for the task</param>
        /// <returns>The <see cref="ComponentState" /> struct for the task</returns>
        public static ComponentState GetComponentStateForTask(DataContainerReference containerReferenceForTask)
        {
            var task = TaskContainerHelper.GetTaskForContainer(containerReferenceForTask);
            var componentState = TaskStateToComponentStateMapper.MapState(
                TaskQueryLogic.GetValidationState(task),
                TaskQueryLogic.GetGeneratedDataState(task));

            return componentState;
        }

        /// <summary>
        ///     Gets a bool indicating if the task corresponding to the container is complete and up-to-date
        /// </summary>
        /// <param name="containerReferenceForTask">The <see cref="DataContainerReference" /> for the task</param>
        /// <returns>A bool indicating if the task corresponding to the container is complete and up-to-date</returns>
        public static bool IsTaskUpToDate(DataContainerReference containerReferenceForTask)
        {
            return GetComponentStateForTask(containerReferenceForTask).State == State.UpToDate;
        }

        /// <summary>
        ///     Gets a bool indicating if any anchor object in the task container is incomplete
        /// </summary>
        /// <param name="task">The Task</param>
        /// <returns>A bool indicating if any anchor object in the task container is incomplete</returns>
        public static bool IsTaskPartiallyUpToDate(Task task)
        {
            return GetComponentStateForTask(task.Container).State == State.PartiallyUpToDate;
        }

        /// <summary>
        ///     Gets the collection of <see cref="ContainerInputConnection" /> objects for the ProjectSchematic component
        ///     corresponding to the <see cref="DataObjectContainer" />
        /// </summary>
        /// <param name="containerForTask">The <see cref="DataObjectContainer" /> for the task</param>
        /// <returns>The collection of <see cref="ContainerInputConnection" /> objects for a container/task</returns>
        public static IEnumerable<ContainerInputConnection> GetContainerInputConnectionSet(
            DataObjectContainer containerForTask)
        {
            // Throws when the task has no input connections object;
            // TryGetContainerInputConnectionSet is the non-throwing variant.
            var inputConnectionObject =
                containerForTask.GetDataObjectsByType<ContainerInputConnections>().FirstOrDefault();
            if (inputConnectionObject == null)
                throw new InvalidOperationException("There are no ContainerInputConnections objects for this task.");

            return inputConnectionObject.BuildConnectionSet();
        }

        /// <summary>
        ///     A safe way to get the collection of <see cref="ContainerInputConnection" /> objects for the ProjectSchematic
        ///     component corresponding to the <see cref="DataObjectContainer" />
        /// </summary>
        /// <param name="containerForTask">The <see cref="DataObjectContainer" /> for the task</param>
        /// <param name="containerInputConnectionSet">
        ///     The [out] collection of <see cref="ContainerInputConnection" /> objects for a
        ///     container/task
        /// </param>
        /// <returns>True if there was a set of ContainerInputConnection objects</returns>
        public static bool TryGetContainerInputConnectionSet(DataObjectContainer containerForTask,
            out IEnumerable<ContainerInputConnection> containerInputConnectionSet)
        {
            var inputConnectionObject =
                containerForTask.GetDataObjectsByType<ContainerInputConnections>().FirstOrDefault();
            if (inputConnectionObject != null)
            {
                containerInputConnectionSet = inputConnectionObject.BuildConnectionSet();
                return true;
            }

            containerInputConnectionSet = null;
            return false;
        }

        /// <summary>
        ///     Checks if all inputs to this task container are in a state to allow refresh to run. For a task, it requires:
        ///     1) All container inputs are in an up-to-date state or a partially up-to-date state.
        /// </summary>
        /// <param name="taskContainerForObject">The container for the task whose inputs will be determined</param>
        /// <returns>True if the container in question is in a state where it can be refreshed</returns>
        public static bool CanGenerateIndividualObjectInTask(DataObjectContainer taskContainerForObject)
        {
            return CanGenerateIndividualObjectInTask(taskContainerForObject, new ProjectSchematicQueryAdapter());
        }

        /// <summary>
        ///     Checks if all inputs to this task container are in a state to allow refresh to run. For a task, it requires:
        ///     1) All container inputs are in an up-to-date state or a partially up-to-date state.
        /// </summary>
        /// <param name="taskContainerForObject">The container for the task whose inputs will be determined</param>
        /// <param name="projectSchematic">The adapter to the ProjectSchematic SDK</param>
        /// <returns>True if the container in question is in a state where it can be refreshed</returns>
        internal static bool CanGenerateIndividualObjectInTask(DataObjectContainer taskContainerForObject,
            ProjectSchematicQueryAdapter projectSchematic)
        {
            var containerInputConnections =
                taskContainerForObject.GetDataObjectsByType<ContainerInputConnections>().FirstOrDefault();

            // A task with no ContainerInputConnections object has nothing upstream to wait for, so
            // it can always generate.
            return containerInputConnections == null ||
                   AreAllUpstreamProviderComponentStatesUpToDateOrInterrupted(containerInputConnections
                       .BuildConnectionSet(), projectSchematic);
        }

        /// <summary>
        ///     Checks if all upstream providers of a given set of inputs are currently set to up-to-date or partially up-to-date
        /// </summary>
        /// <param name="inputConnectionSet">The set of ContainerInputConnections</param>
        /// <returns>A value indicating if the given set of connections all have upstream providers that are up-to-date</returns>
        public static bool AreAllUpstreamProviderComponentStatesUpToDateOrInterrupted(
            IEnumerable<ContainerInputConnection> inputConnectionSet)
        {
            return AreAllUpstreamProviderComponentStatesUpToDateOrInterrupted(inputConnectionSet,
                new ProjectSchematicQueryAdapter());
        }

        /// <summary>
        ///     Checks if all upstream providers of a given set of inputs are currently set to up-to-date or partially up-to-date
        /// </summary>
        /// <param name="inputConnectionSet">The set of ContainerInputConnections</param>
        /// <param name="projectSchematic">The adapter to the ProjectSchematic SDK</param>
        /// <returns>A value indicating if the given set of connections all have upstream providers that are up-to-date</returns>
        public static bool AreAllUpstreamProviderComponentStatesUpToDateOrInterrupted(
            IEnumerable<ContainerInputConnection> inputConnectionSet, ProjectSchematicQueryAdapter projectSchematic)
        {
            return AreAllUpstreamProvidersUpToDateOrInterrupted(inputConnectionSet, projectSchematic, false);
        }

        /// <summary>
        ///     Checks if all upstream providers of a given set of inputs are currently set to up-to-date or partially up-to-date
        /// </summary>
        /// <param name="inputConnectionSet">The set of ContainerInputConnections</param>
        /// <returns>A value indicating if the given set of connections all have upstream providers that are up-to-date</returns>
        public static bool AreAllUpstreamProviderComponentDisplayStatesUpToDateOrInterrupted(
            IEnumerable<ContainerInputConnection> inputConnectionSet)
        {
            return AreAllUpstreamProviderComponentDisplayStatesUpToDateOrInterrupted(inputConnectionSet,
                new ProjectSchematicQueryAdapter());
        }

        /// <summary>
        ///     Checks if all upstream providers of a given set of inputs are currently set to up-to-date or partially up-to-date
        /// </summary>
        /// <param name="inputConnectionSet">The set of ContainerInputConnections</param>
        /// <param name="projectSchematic">The adapter to the ProjectSchematic SDK</param>
        /// <returns>A value indicating if the given set of connections all have upstream providers that are up-to-date</returns>
        public static bool AreAllUpstreamProviderComponentDisplayStatesUpToDateOrInterrupted(
            IEnumerable<ContainerInputConnection> inputConnectionSet, ProjectSchematicQueryAdapter projectSchematic)
        {
            return AreAllUpstreamProvidersUpToDateOrInterrupted(inputConnectionSet, projectSchematic, true);
        }

        /// <summary>
        /// An empty connection set yields true. useDisplayState chooses between the component's
        /// display state and its actual state. First() throws if an upstream container has no
        /// component.
        /// </summary>
        private static bool AreAllUpstreamProvidersUpToDateOrInterrupted(
            IEnumerable<ContainerInputConnection> inputConnectionSet, ProjectSchematicQueryAdapter projectSchematic, bool useDisplayState)
        {
            foreach (var connection in inputConnectionSet)
            {
                var upstreamComponent =
                    projectSchematic.GetComponentsForContainer(connection.UpstreamProviderDataContainer).First();
                var state = useDisplayState ? projectSchematic.GetComponentDisplayState(upstreamComponent).State : projectSchematic.GetComponentState(upstreamComponent).State;
                switch (state)
                {
                    case State.UpToDate:
                        continue;

                    // PartiallyUpToDate counts as usable input just like UpToDate. Every other
                    // state, including Unknown, fails the whole set.
                    case State.PartiallyUpToDate:
                        continue;

                    default:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     Attempt to determine if the task or any of its upstream tasks are in the <see cref="State.PartiallyUpToDate" />
        ///     state
        /// </summary>
        /// <param name="task">The <see cref="DataReference" /> to the task</param>
        /// <returns>
        ///     <c>TRUE</c> if the task or any of its upstream tasks are in the <see cref="State.PartiallyUpToDate" /> state;
        ///     <c>FALSE</c>
        ///     otherwise
        /// </returns>
        public static bool HasUpstreamInterruptedTask(DataReference task)
        {
            return GetUpstreamInterruptedTasks(task).Any();
        }

        /// <summary>
        ///     Attempt to determine the upstream tasks of the given task that are in the <see cref="State.PartiallyUpToDate" />
        ///     state.
        /// </summary>
        /// <param name="task">The <see cref="DataReference" /> to the task</param>
        /// <returns>
        ///     A collection of <see cref="DataReference">references</see> to tasks that are in the
        ///     <see cref="State.PartiallyUpToDate" /> state or an empty collection of no upstream
        ///     task is in the <see cref="State.PartiallyUpToDate" /> state.
        /// </returns>
        public static IEnumerable<DataReference> GetUpstreamInterruptedTasks(DataReference task)
        {
            return RecursivelyGetInterruptedTasks(task.Bind<Task>(), new TaskProjectSchematicQueryLogic(), false);
        }

        /// <summary>
        ///     Attempt to determine if the given task <b>and</b> any of its upstream tasks are in the
        ///     <see cref="State.PartiallyUpToDate" />
        ///     state.
        /// </summary>
        /// <param name="task">The <see cref="DataReference" /> to the task</param>
        /// <param name="displayStateMatters">
        ///     Indicates if the query should take into account the components display state or
        ///     ignore it. This mainly affects Results components whose display states may be out of date.
        /// </param>
        /// <returns>
        ///     A collection of <see cref="DataReference">references</see> to tasks that are in the
        ///     <see cref="State.PartiallyUpToDate" /> state or an empty collection of neither the task nor any of its upstream
        ///     tasks is in
        ///     the <see cref="State.PartiallyUpToDate" /> state.
        /// </returns>
        public static IEnumerable<DataReference> GetUpstreamInterruptedTasksIncludingGivenTask(DataReference task, bool displayStateMatters = true)
        {
            return RecursivelyGetInterruptedTasks(task.Bind<Task>(), new TaskProjectSchematicQueryLogic(), true, displayStateMatters);
        }

        /// <summary>
        /// The HashSet removes duplicate upstream references. The given task is checked with
        /// GetComponentStateForTask, so displayStateMatters affects only the upstream query, not
        /// the given task.
        /// </summary>
        internal static IEnumerable<DataReference> RecursivelyGetInterruptedTasks(Task task,
            TaskProjectSchematicQueryLogic projectSchematicQueryHelper, bool includeGivenTask, bool displayStateMatters = true)
        {
            var upstreamProviders =
                new HashSet<DataReference>(
                    projectSchematicQueryHelper.GetUpstreamInterruptedTasks(task.GetDataReference(), displayStateMatters));

            if (!includeGivenTask)
                return new DataReferenceSet(upstreamProviders);

            // The given task is added only when it is itself PartiallyUpToDate, never when it is
            // UpToDate or in another state.
            if (GetComponentStateForTask(task.Container).State == State.PartiallyUpToDate)
                upstreamProviders.Add(task.GetDataReference());

            return new DataReferenceSet(upstreamProviders);
        }
        #endregion

        #region Connections and Filtering

        /// <summary>
        ///     Gets the string task identifiers for all tasks whose feature state allows them to be created
        /// </summary>
        /// <returns>The possible task identifiers</returns>
        public static IEnumerable<string> GetEnabledTaskIdentifiers()
        {
            // A task is offered only if it has no feature flag or its flag is enabled, and its
            // metadata also allows creation outside a task group.
            return TaskRepository.Instance.Items.Where(taskMetadata =>
            {
                return (string.IsNullOrEmpty(taskMetadata.Feature) ||
                        Features.Current.GetFeatureState(taskMetadata.Feature).IsEnabled) &&
                       taskMetadata.ShouldBeCreatableOutsideOfTaskGroup;
            }).Select(taskMetadata => { return taskMetadata.TaskMetadataIdentifier; });
        }
        
        /// <summary>
        ///     Returns a filtered list of DataReferences which represent tasks whose filter function is satisfied by
        ///     the input DataReferences created with the input UpstreamTaskIdentifier, ignoring feature flag and
        ///     ShouldBeCreatableOutsideOfTaskGroup restrictions, and including the case where the downstream task already has
        ///     the input upstream task as a predecessor.
        /// </summary>
        /// <param name="upstreamTaskReference">The upstream task reference to use as the input</param>
        /// <param name="possibleDownstreamConsumerTaskOrTaskGroupReferences">
        ///     The possible downstream consumer references to filter
        /// </param>
        /// <returns>The DataReferences which pass</returns>
        public static IEnumerable<DataReference> FilterPossibleExistingDownstreamConsumers(
            DataReference upstreamTaskReference, IEnumerable<DataReference> possibleDownstreamConsumerTaskOrTaskGroupReferences)
        {
            return FilterPossibleExistingDownstreamConsumers(upstreamTaskReference, possibleDownstreamConsumerTaskOrTaskGroupReferences, new TaskProjectSchematicQueryLogic());
        }

        internal static IEnumerable<DataReference> FilterPossibleExistingDownstreamConsumers(
            DataReference upstreamTaskReference, IEnumerable<DataReference> possibleDownstreamConsumerTaskOrTaskGroupReferences,
            TaskProjectSchematicQueryLogic projectSchematic)
        {
            var possibleDownstreamConsumerTaskDataReferenceSet = new List<DataReference>();
            var upstreamTask = upstreamTaskReference.Bind<Task>();
            var upstreamTaskGroup = TaskGroupQueryLogic.GetTaskGroupForTask(upstreamTaskReference.Bind<Task>());
            foreach (var possibleDownstreamTaskReference in possibleDownstreamConsumerTaskOrTaskGroupReferences)
            {
                // Group references are recognised by their type name. A qualifying group is added
                // once, as the group reference, as soon as any one of its tasks can take the
                // upstream output.
                if (possibleDownstreamTaskReference.Type == typeof(TaskGroup).Name)
                {
                    var possibleDownstreamGroup = possibleDownstreamTaskReference.Bind<TaskGroup>();
                    // A group is skipped if its physics cannot follow the upstream group's
                    // physics, if it already contains the upstream task, or if any of its tasks is
                    // already upstream of the upstream task, since that connection would form a
                    // cycle.
                    if (CanConnectUpstreamGroupToDownstreamGroup(upstreamTaskGroup, possibleDownstreamGroup) &&
                        !possibleDownstreamGroup.HasTask(upstreamTask) && !possibleDownstreamGroup.GetTasks()
                        .Any(possibleDownstreamTask =>
                            IsTaskInAnyUpstreamPredecessorList(upstreamTaskReference,
                                possibleDownstreamTask.GetDataReference())))
                    {
                        // A group in which some task already has the upstream task as a direct
                        // predecessor is not offered again.
                        if (!possibleDownstreamGroup.GetTasks().Any(possibleDownstreamTask =>
                            {
                                return possibleDownstreamTask.Predecessors.Contains(upstreamTaskReference);
                            }))
                        {
                            foreach (var task in possibleDownstreamGroup.GetTasks())
                            {
                                var downstreamConsumerIdentifier = TaskRepository.GetTaskMetadata(task.GetDataReference()).TaskMetadataIdentifier;

                                if (!AreAllUpstreamOutputsTaken(upstreamTaskReference, downstreamConsumerIdentifier) &&
                                    UpstreamTaskIsCreatableFromDownstreamTask(upstreamTaskReference,
                                        task.GetDataReference(), projectSchematic))
                                {
                                    possibleDownstreamConsumerTaskDataReferenceSet.Add(possibleDownstreamTaskReference);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    var downstreamTaskMetadata =
                        TaskRepository.GetTaskMetadata(possibleDownstreamTaskReference);
                    // A direct predecessor link excludes the candidate at once. For an upstream
                    // task inside a group, Results Evaluation is refused after a Transfer
                    // calculation and Shape after any other calculation type, including Unknown.
                    // Ungrouped upstream tasks skip both rules.
                    if (!possibleDownstreamTaskReference.Bind<Task>().Predecessors.Contains(upstreamTaskReference))
                        if (upstreamTaskGroup == null || GetCalculationTypeForTaskGroup(upstreamTaskGroup) !=
                            CalculationType.Transfer ||
                            downstreamTaskMetadata.TaskMetadataIdentifier !=
                            "Results Evaluation")
                            if (upstreamTaskGroup == null ||
                                GetCalculationTypeForTaskGroup(upstreamTaskGroup) == CalculationType.Transfer ||
                                downstreamTaskMetadata.TaskMetadataIdentifier !=
                                "Shape")
                                if (!IsTaskInAnyUpstreamPredecessorList(upstreamTaskReference,
                                        possibleDownstreamTaskReference) &&
                                    !AreAllUpstreamOutputsTaken(upstreamTaskReference,
                                        downstreamTaskMetadata.TaskMetadataIdentifier) &&
                                    UpstreamTaskIsCreatableFromDownstreamTask(upstreamTaskReference,
                                        possibleDownstreamTaskReference, projectSchematic))
                                    possibleDownstreamConsumerTaskDataReferenceSet.Add(
                                        possibleDownstreamTaskReference);
                }
            }

            return possibleDownstreamConsumerTaskDataReferenceSet;
        }

        /// <summary>
        ///     Returns a filtered list which represents tasks whose filter function is satisfied by the input upstream task
        ///     created by its identifier, ignoring feature flag and ShouldBeCreatableOutsideOfTaskGroup restrictions
        /// </summary>
        /// <param name="upstreamTaskReference">The upstream task reference to use as the input</param>
        /// <param name="possibleDownstreamConsumerTaskIdentifiers">The possible downstream consumer identifiers to filter</param>
        /// <param name="excludeTasksWhichArentCreatableOutsideOfAGroup">
        ///     A boolean for whether the possible
        ///     downstream consumers should be excluded or not if the task can't be created outside of a task group. Set this value to false
        ///     if the downstream consumers are being added to a task group so not excluding these components is necessary for them to be made reachable.
        /// </param>
        /// <returns>The identifiers which pass</returns>
        public static IEnumerable<string> FilterPossibleNewDownstreamConsumers(DataReference upstreamTaskReference,
            IEnumerable<string> possibleDownstreamConsumerTaskIdentifiers, bool excludeTasksWhichArentCreatableOutsideOfAGroup = true)
        {
            // Consumer types for which the upstream provider reports all outputs taken are dropped
            // before any other filter runs.
            var removeThesePotentiallyDisabledTaskIdentifiers = new List<string>();
            foreach (var possibleDownstreamConsumerIdentifier in possibleDownstreamConsumerTaskIdentifiers)
                if (AreAllUpstreamOutputsTaken(upstreamTaskReference, possibleDownstreamConsumerIdentifier))
                    removeThesePotentiallyDisabledTaskIdentifiers.Add(possibleDownstreamConsumerIdentifier);

            var upstreamTask = upstreamTaskReference.Bind<Task>();
            var tasksFilteredToCurrentDownstreamGroup =
                FilterExistingUpstreamGroup(upstreamTask,
                    possibleDownstreamConsumerTaskIdentifiers.Except(removeThesePotentiallyDisabledTaskIdentifiers));

            // Filter order: all-outputs-taken, then the upstream group rules, then the metadata
            // and feature checks, then the predecessor/successor exclusion.
            return FilterPossibleNewDownstreamConsumersThatAreNotAllowedBothUpstreamAndDownstream(upstreamTask,
                FilterPossibleNewDownstreamConsumers(upstreamTask.TaskType, tasksFilteredToCurrentDownstreamGroup,
                    excludeTasksWhichArentCreatableOutsideOfAGroup));
        }

        internal static IEnumerable<string> FilterExistingUpstreamGroup(Task upstreamTask,
            IEnumerable<string> possibleDownstreamConsumerTaskIdentifiers)
        {
            var upstreamGroup = TaskGroupQueryLogic.GetTaskGroupForTask(upstreamTask);
            // Only Physics Solution groups restrict consumers; any other group, or no group,
            // passes the list through unchanged.
            if (upstreamGroup == null || upstreamGroup.TaskGroupType != "Physics Solution")
                return possibleDownstreamConsumerTaskIdentifiers;

            possibleDownstreamConsumerTaskIdentifiers =
                FilterOutResultsOrShapeTaskBasedOnCalculationType(upstreamGroup,
                    possibleDownstreamConsumerTaskIdentifiers);

            var physicsType = GetPhysicsTypeFromExistingPhysicsSolutionGroup(upstreamGroup);
            // The upstream physics type is the first argument and Fluid the second, the same
            // upstream-then-downstream order used in CanConnectUpstreamGroupToDownstreamGroup. If
            // this pairing is not valid, every task type of the Physics Solution group is removed
            // from the candidates.
            if (!SolverManager.SolverManagerClient.Instance.Inventory.IsValidPhysicsRegionCombination(physicsType,
                    PhysicsType.Fluid))
            {
                var taskGroupMetadata =
                    TaskGroupRepository.Instance.GetTaskGroupMetadata("Physics Solution");
                return possibleDownstreamConsumerTaskIdentifiers.Where(x =>
                    !taskGroupMetadata.TaskIdentifiers.Contains(x));
            }

            return possibleDownstreamConsumerTaskIdentifiers;
        }

        private static IEnumerable<string> FilterOutResultsOrShapeTaskBasedOnCalculationType(TaskGroup upstreamGroup,
            IEnumerable<string> possibleDownstreamTaskIds)
        {
            // Unknown, returned when the group has no physics definition, is treated as
            // non-Transfer and therefore drops Shape.
            if (GetCalculationTypeForTaskGroup(upstreamGroup) != CalculationType.Transfer)
                return possibleDownstreamTaskIds.Except(new[] {"Shape"});
            return possibleDownstreamTaskIds.Except(new[] {"Results Evaluation"});
        }

        private static CalculationType GetCalculationTypeForTaskGroup(TaskGroup taskGroup)
        {
            // When several tasks anchor a PhysicsDefinition, the last one enumerated sets the
            // result. Unknown means no such anchor was found.
            var calculationType = CalculationType.Unknown;
            foreach (var task in taskGroup.GetTasks())
                if (task.Anchor.TryBind(out PhysicsDefinition physDef))
                    calculationType = physDef.CalculationType;

            return calculationType;
        }

        internal static IEnumerable<string> FilterExistingDownstreamGroup(Task downstreamTask,
            IEnumerable<string> possibleUpstreamProviderTaskIdentifiers)
        {
            var downstreamGroup = TaskGroupQueryLogic.GetTaskGroupForTask(downstreamTask);
            if (downstreamGroup == null)
                return possibleUpstreamProviderTaskIdentifiers;

            // The one-input restriction applies to every downstream group type. The Physics
            // Solution physics check that follows applies only to that group type.
            possibleUpstreamProviderTaskIdentifiers = possibleUpstreamProviderTaskIdentifiers.Where(x => CanAcceptUpstreamTaskAsInput(x, downstreamGroup));

            if (downstreamGroup.TaskGroupType != "Physics Solution")
                return possibleUpstreamProviderTaskIdentifiers;

            var physicsType = GetPhysicsTypeFromExistingPhysicsSolutionGroup(downstreamGroup);
            // Here Fluid is the upstream side and the group's physics the downstream side,
            // mirroring the consumer-side check.
            if (!SolverManager.SolverManagerClient.Instance.Inventory.IsValidPhysicsRegionCombination(
                    PhysicsType.Fluid, physicsType))
            {
                var taskGroupMetadata =
                    TaskGroupRepository.Instance.GetTaskGroupMetadata("Physics Solution");
                return possibleUpstreamProviderTaskIdentifiers.Where(x =>
                    !taskGroupMetadata.TaskIdentifiers.Contains(x));
            }

            return possibleUpstreamProviderTaskIdentifiers;
        }

        /// <summary>
        ///     Returns a filtered list which represents tasks whose filter callback is satisfied by the input downstream task
        ///     created by its identifier, ignoring feature flag and ShouldBeCreatableOutsideOfTaskGroup restrictions
        /// </summary>
        /// <param name="upstreamTaskIdentifier">The downstream task reference to use as the input</param>
        /// <param name="possibleDownstreamConsumerTaskIdentifiers">The possible downstream consumer identifiers to filter</param>
        /// <param name="excludeTasksWhichArentCreatableOutsideOfAGroup">
        ///     A boolean for whether the possible
        ///     downstream consumers should be excluded or not if the task can't be created outside of a task group. Set this value to false
        ///     if the downstream consumers are being added to a task group so not excluding these components is necessary for them to be made reachable.
        /// </param>
        /// <returns>The identifiers which pass</returns>
        internal static IEnumerable<string> FilterPossibleNewDownstreamConsumers(string upstreamTaskIdentifier,
            IEnumerable<string> possibleDownstreamConsumerTaskIdentifiers, bool excludeTasksWhichArentCreatableOutsideOfAGroup = true)
        {
            // The identifiers are materialised once because they are enumerated in the loop and
            // again by Except below.
            var possibleDownstreamConsumerTaskIdentifierList = possibleDownstreamConsumerTaskIdentifiers as IList<string> ??
                                                               possibleDownstreamConsumerTaskIdentifiers.ToList();
            var upstreamTaskMetadata = TaskRepository.GetTaskMetadata(upstreamTaskIdentifier);

            var disabledTaskIdentifiers = new List<string>();
            foreach (var potentialTaskIdentifier in possibleDownstreamConsumerTaskIdentifierList)
            {
                var downstreamTaskMetadata = TaskRepository.GetTaskMetadata(potentialTaskIdentifier);

                // The task we're trying to create may not be in the repository (E.g.: Script Task Group) so we need to do a null-check
                if (downstreamTaskMetadata == null)
                {
                    disabledTaskIdentifiers.Add(potentialTaskIdentifier);
                    continue;
                }

                //We need to make sure downstreamTask, even if feature-enabled, is not available on its own and not a feature-gated input to another task

                var isTaskBeingDisqualifiedBecauseItCantBeMadeOutsideOfAGroup =
                    excludeTasksWhichArentCreatableOutsideOfAGroup &&
                    !downstreamTaskMetadata.ShouldBeCreatableOutsideOfTaskGroup;
                // A feature flag is disqualifying only when it is set and not enabled; an empty
                // flag never disqualifies.
                var isTaskDisqualifiedBecauseItHasAFeatureFlagAndTheFeatureIsntEnabled =
                    !string.IsNullOrEmpty(downstreamTaskMetadata.Feature) &&
                    !Features.Current.GetFeatureState(downstreamTaskMetadata.Feature).IsEnabled;

                if (isTaskBeingDisqualifiedBecauseItCantBeMadeOutsideOfAGroup ||
                    isTaskDisqualifiedBecauseItHasAFeatureFlagAndTheFeatureIsntEnabled)
                {
                    disabledTaskIdentifiers.Add(potentialTaskIdentifier);
                }
                else
                {
                    // A consumer is also dropped when one of its inputs of the upstream's output
                    // type is behind a disabled feature. The same identifier can be added more
                    // than once here; Except below removes it only once from the result.
                    foreach (var taskRequiredInputs in downstreamTaskMetadata.Inputs)
                    foreach (var taskRequiredInput in taskRequiredInputs)
                        if (upstreamTaskMetadata != null &&
                            taskRequiredInput.RequiredInput.Type == upstreamTaskMetadata.Output &&
                            !string.IsNullOrEmpty(taskRequiredInput.Feature) &&
                            !Features.Current.GetFeatureState(taskRequiredInput.Feature).IsEnabled)
                            disabledTaskIdentifiers.Add(potentialTaskIdentifier);
                }

                // This runs for every known consumer, including ones already disabled above.
                FilterAllowOnlyOneConsumerForTaskGroupDefinedConnections(potentialTaskIdentifier,
                    upstreamTaskMetadata, disabledTaskIdentifiers, potentialTaskIdentifier);
            }

            // Except yields distinct identifiers, so duplicate candidates collapse to one. The
            // result is evaluated lazily over the local lists.
            var enabledTaskIdentifiers = possibleDownstreamConsumerTaskIdentifierList.Except(disabledTaskIdentifiers);
            return enabledTaskIdentifiers;
        }

        internal static IEnumerable<string> FilterPossibleNewDownstreamConsumersThatAreNotAllowedBothUpstreamAndDownstream(
            Task upstreamTask, IEnumerable<string> possibleDownstreamTaskIdentifiers)
        {
            // The input arrives distinct from the earlier Except, so a single List.Remove per type
            // removes it completely.
            var finalDownstreamConsumerTaskIdentifiers = new List<string>(possibleDownstreamTaskIdentifiers);
            var upstreamTaskMetadata = TaskRepository.GetTaskMetadata(upstreamTask.TaskType);

            // A type listed as unable to be both predecessor and successor is removed as a
            // consumer option when the upstream task already has a predecessor of that type.
            if (upstreamTaskMetadata.TaskIdentifiersWhichCannotBeBothAPredecessorAndASuccessor.Any())
                foreach (var predecessorReference in upstreamTask.Predecessors)
                {
                    var predecessorTaskType = predecessorReference.Bind<Task>().TaskType;
                    if (upstreamTaskMetadata.TaskIdentifiersWhichCannotBeBothAPredecessorAndASuccessor.Contains(
                            predecessorTaskType))
                        finalDownstreamConsumerTaskIdentifiers.Remove(predecessorTaskType);
                }

            return finalDownstreamConsumerTaskIdentifiers;
        }

        /// <summary>
        ///     Returns a filtered list of DataReferences which represent tasks whose filter function is satisfied by
        ///     the input DataReferences created with the input DownstreamTaskIdentifier, ignoring feature flag and
        ///     ShouldBeCreatableOutsideOfTaskGroup restrictions, and including the case where the downstream task already has
        ///     the input upstream task as a predecessor.
        /// </summary>
        /// <param name="downstreamTaskReference">The downstream task reference to use as the input</param>
        /// <param name="possibleUpstreamProviderTaskOrTaskGroupReferences">The possible downstream consumer references to filter</param>
        /// <returns>The references which pass</returns>
        public static IEnumerable<DataReference> FilterPossibleExistingUpstreamProviders(
            DataReference downstreamTaskReference, IEnumerable<DataReference> possibleUpstreamProviderTaskOrTaskGroupReferences)
        {
            return FilterPossibleExistingUpstreamProviders(downstreamTaskReference,
                possibleUpstreamProviderTaskOrTaskGroupReferences,
                new TaskProjectSchematicQueryLogic());
        }

        internal static IEnumerable<DataReference> FilterPossibleExistingUpstreamProviders(
            DataReference downstreamTaskReference, IEnumerable<DataReference> possibleUpstreamProviderTaskOrTaskGroupReferences,
            TaskProjectSchematicQueryLogic projectSchematic)
        {
            var downstreamTask = downstreamTaskReference.Bind<Task>();
            var downstreamTaskMetadata = TaskRepository.GetTaskMetadata(downstreamTaskReference);

            var possibleUpstreamProviderTaskReferenceSet = new List<DataReference>();
            foreach (var possibleUpstreamProviderTaskReference in possibleUpstreamProviderTaskOrTaskGroupReferences)
            {
                if (possibleUpstreamProviderTaskReference.Type == typeof(TaskGroup).Name)
                {
                    var possibleUpstreamGroup = possibleUpstreamProviderTaskReference.Bind<TaskGroup>();
                    var downstreamTaskGroup =
                        TaskGroupQueryLogic.GetTaskGroupForTask(downstreamTaskReference.Bind<Task>());
                    // Mirror of the consumer-side group check, with the candidate group on the
                    // upstream side of the physics pairing.
                    if (CanConnectUpstreamGroupToDownstreamGroup(possibleUpstreamGroup, downstreamTaskGroup) &&
                        !possibleUpstreamGroup.HasTask(downstreamTask) && !possibleUpstreamGroup.GetTasks()
                        .Any(possibleUpstreamTask =>
                            IsTaskInAnyUpstreamPredecessorList(possibleUpstreamTask.GetDataReference(),
                                downstreamTaskReference)))
                    {
                        if (!possibleUpstreamGroup.GetTasks().Any(possibleUpstreamTask =>
                            {
                                return downstreamTask.Predecessors.Contains(possibleUpstreamTask.GetDataReference());
                            }))
                        {
                            // Results Evaluation cannot take a Transfer group as its provider, and
                            // Shape cannot take any other calculation type, including Unknown.
                            if (!(downstreamTaskMetadata.TaskMetadataIdentifier ==
                                  "Results Evaluation" &&
                                  GetCalculationTypeForTaskGroup(possibleUpstreamGroup) == CalculationType.Transfer) &&
                                !(downstreamTaskMetadata.TaskMetadataIdentifier ==
                                  "Shape" &&
                                  GetCalculationTypeForTaskGroup(possibleUpstreamGroup) != CalculationType.Transfer))
                                foreach (var task in possibleUpstreamGroup.GetTasks())
                                    if (!AreAllUpstreamOutputsTaken(task.GetDataReference(),
                                            downstreamTaskMetadata.TaskMetadataIdentifier) &&
                                        UpstreamTaskIsCreatableFromDownstreamTask(task.GetDataReference(),
                                            downstreamTaskReference, projectSchematic))
                                    {
                                        possibleUpstreamProviderTaskReferenceSet.Add(
                                            possibleUpstreamProviderTaskReference);
                                        break;
                                    }
                        }
                    }
                }
                else
                {
                    if (!downstreamTask.Predecessors.Contains(possibleUpstreamProviderTaskReference) &&
                        !IsTaskInAnyUpstreamPredecessorList(possibleUpstreamProviderTaskReference,
                            downstreamTaskReference) &&
                        !AreAllUpstreamOutputsTaken(possibleUpstreamProviderTaskReference,
                            downstreamTaskMetadata.TaskMetadataIdentifier) &&
                        UpstreamTaskIsCreatableFromDownstreamTask(possibleUpstreamProviderTaskReference,
                            downstreamTaskReference, projectSchematic))
                        possibleUpstreamProviderTaskReferenceSet.Add(possibleUpstreamProviderTaskReference);
                }
            }

            return possibleUpstreamProviderTaskReferenceSet;
        }

        internal static bool CanConnectUpstreamGroupToDownstreamGroup(TaskGroup upstreamTaskGroup,
            TaskGroup downstreamTaskGroup)
        {
            // A missing group on either side never blocks a connection; only a Physics Solution to
            // Physics Solution pair is checked.
            if (downstreamTaskGroup == null || upstreamTaskGroup == null)
                return true;

            if (downstreamTaskGroup.TaskGroupType == "Physics Solution" &&
                upstreamTaskGroup.TaskGroupType == "Physics Solution")
            {
                var upstreamPhysicsType = GetPhysicsTypeFromExistingPhysicsSolutionGroup(upstreamTaskGroup);
                var downstreamPhysicsType = GetPhysicsTypeFromExistingPhysicsSolutionGroup(downstreamTaskGroup);
                
                if (!SolverManager.SolverManagerClient.Instance.Inventory.IsValidPhysicsRegionCombination(
                        upstreamPhysicsType, downstreamPhysicsType))
                    return false;
            }

            return true;
        }

        internal static PhysicsType GetPhysicsTypeFromExistingPhysicsSolutionGroup(TaskGroup physicsSolutionGroup)
        {
            // First() throws if the group has no Physics Definition task. The physics type
            // combines all PhysicsRegion children, including those reached through declaration
            // providers.
            return physicsSolutionGroup.GetTasks()
                .First(x => x.TaskType == "Physics Definition").Anchor
                .Bind<UserObject>().GetChildObjects<PhysicsRegion>(GetObjectsFlags.Children |
                                                                   GetObjectsFlags.DeclarationProviders)
                .GetCombinedPhysicsType();
        }

        /// <summary>
        ///     Does a one-way filter of connections. Returns tasks whose "upstream" parameter is the
        ///     given reference which have a passing "downstream" task.
        /// </summary>
        /// <param name="downstreamTaskReference">The task reference to find connections for.</param>
        /// <param name="possibleUpstreamProviderTaskIdentifiers">The available upstreams to check</param>
        /// <param name="excludeTasksWhichArentCreatableOutsideOfAGroup">A bool which controls whether the tasks which are not normally creatable outside of a group are included in the possible connection list or not</param>
        /// <returns>The filtered task references</returns>
        public static IEnumerable<string> FilterPossibleNewUpstreamProviders(DataReference downstreamTaskReference,
            IEnumerable<string> possibleUpstreamProviderTaskIdentifiers, bool excludeTasksWhichArentCreatableOutsideOfAGroup = true)
        {
            var downstreamTask = downstreamTaskReference.Bind<Task>();
            var filteredTaskIdentifiers = FilterExistingDownstreamGroup(downstreamTask, possibleUpstreamProviderTaskIdentifiers);
            return FilterPossibleNewUpstreamProvidersThatAreNotAllowedBothUpstreamAndDownstream(downstreamTask,
                FilterPossibleNewUpstreamProviders(downstreamTask.TaskType, filteredTaskIdentifiers, excludeTasksWhichArentCreatableOutsideOfAGroup));
        }

        /// <summary>
        ///     Takes in the identifier for the upstream component and the possible downstream consumer
        ///     component identifiers and returns the configured possible consumers
        /// </summary>
        /// <param name="downstreamTaskIdentifier">The identifier for the downstream task</param>
        /// <param name="possibleUpstreamProviderTaskIdentifiers">The collection of possible upstream providers to filter</param>
        /// <param name="excludeTasksWhichArentCreatableOutsideOfAGroup">
        ///     A boolean for whether the possible
        ///     upstream providers should be excluded or not if the task can't be created outside of a task group. Set this value to false
        ///     if the upstream providers are also being added to the task group so not excluding these components is necessary for them to be made reachable.
        /// </param>
        /// <returns>The collection of valid providers for the given down stream consumer</returns>
        internal static IEnumerable<string> FilterPossibleNewUpstreamProviders(string downstreamTaskIdentifier,
            IEnumerable<string> possibleUpstreamProviderTaskIdentifiers, bool excludeTasksWhichArentCreatableOutsideOfAGroup = true)
        {
            var disabledTaskIdentifiers = new List<string>();
            var downstreamTaskMetadata = TaskRepository.GetTaskMetadata(downstreamTaskIdentifier);

            foreach (var possibleTaskIdentifier in possibleUpstreamProviderTaskIdentifiers)
            {
                // We need to be able to look up the enabled state of each input too.

                var upstreamTaskMetadata = TaskRepository.GetTaskMetadata(possibleTaskIdentifier);

                // The task we're trying to create may not be in the repository (E.g.: Script Task Group) so we need to do a null-check
                if (upstreamTaskMetadata == null)
                {
                    disabledTaskIdentifiers.Add(possibleTaskIdentifier);
                    continue;
                }

                // With unknown downstream metadata, the feature-gated input check is skipped, but
                // the other checks still apply.
                if (downstreamTaskMetadata != null)
                    foreach (var taskRequiredInputs in downstreamTaskMetadata.Inputs)
                    foreach (var taskRequiredInput in taskRequiredInputs)
                        if (upstreamTaskMetadata.Output == taskRequiredInput.RequiredInput.Type &&
                            !string.IsNullOrEmpty(taskRequiredInput.Feature) &&
                            !Features.Current.GetFeatureState(taskRequiredInput.Feature).IsEnabled)
                            disabledTaskIdentifiers.Add(possibleTaskIdentifier);

                var upstreamTaskIdentifierUsesCreatableOutsideOfTaskGroupFlag =
                    excludeTasksWhichArentCreatableOutsideOfAGroup &&
                    !upstreamTaskMetadata.ShouldBeCreatableOutsideOfTaskGroup;
                
                var upstreamTaskIdentifierUsesFlagsAndTheFlagIsNotEnabled =
                    !string.IsNullOrEmpty(upstreamTaskMetadata.Feature) &&
                    !(Features.Current.GetFeatureState(upstreamTaskMetadata.Feature).IsEnabled);

                // A provider is disabled if it cannot be created outside a group while that
                // exclusion is requested, or if its feature flag is set and not enabled.
                if (upstreamTaskIdentifierUsesCreatableOutsideOfTaskGroupFlag || 
                    upstreamTaskIdentifierUsesFlagsAndTheFlagIsNotEnabled)
                {
                    disabledTaskIdentifiers.Add(possibleTaskIdentifier);
                }

                FilterAllowOnlyOneConsumerForTaskGroupDefinedConnections(downstreamTaskIdentifier,
                    upstreamTaskMetadata, disabledTaskIdentifiers, possibleTaskIdentifier);
            }

            var enabledTaskIdentifiers =
                possibleUpstreamProviderTaskIdentifiers.Except(disabledTaskIdentifiers);
            return enabledTaskIdentifiers;
        }

        private static void FilterAllowOnlyOneConsumerForTaskGroupDefinedConnections(string downstreamTaskIdentifier,
            TaskMetadata upstreamTaskMetadata, List<string> disabledTaskIdentifiers, string potentialTaskIdentifier)
        {
            // When the upstream allows only one consumer of this type, and a task group containing
            // the upstream defines this very upstream-to-downstream connection, the candidate is
            // disabled. That connection is then left to the group.
            if (upstreamTaskMetadata != null &&
                upstreamTaskMetadata.AllowOnlyOneConsumerOfTheseTypes.Contains(downstreamTaskIdentifier))
                foreach (var taskGroupMetadataEntry in TaskGroupRepository.Instance.Items)
                    if (taskGroupMetadataEntry.TaskIdentifiers.Any(x =>
                            x == upstreamTaskMetadata.TaskMetadataIdentifier))
                        foreach (var possibleConnection in taskGroupMetadataEntry.TaskConnections)
                        {
                            if (possibleConnection.UpstreamTaskIdentifier ==
                                upstreamTaskMetadata.TaskMetadataIdentifier &&
                                possibleConnection.DownstreamTaskIdentifier == downstreamTaskIdentifier)
                                disabledTaskIdentifiers.Add(potentialTaskIdentifier);
                        }
        }

        internal static IEnumerable<string> FilterPossibleNewUpstreamProvidersThatAreNotAllowedBothUpstreamAndDownstream(
            Task downstreamTask, IEnumerable<string> possibleUpstreamTaskIdentifiers)
        {
            var finalUpstreamProviderTaskIdentifiers = new List<string>(possibleUpstreamTaskIdentifiers);
            var downstreamTaskMetadata = TaskRepository.GetTaskMetadata(downstreamTask.TaskType);

            // A type that cannot be both predecessor and successor is removed as a provider option
            // when the downstream task already has a successor of that type.
            if (downstreamTaskMetadata.TaskIdentifiersWhichCannotBeBothAPredecessorAndASuccessor.Any())
                foreach (var successorReference in TaskGraphManagementQueryLogic.GetSuccessors(
                             CurrentContext.AsQueryContext, downstreamTask.GetDataReference()))
                {
                    var successorTaskType = successorReference.Bind<Task>().TaskType;
                    if (downstreamTaskMetadata.TaskIdentifiersWhichCannotBeBothAPredecessorAndASuccessor.Contains(
                            successorTaskType))
                        finalUpstreamProviderTaskIdentifiers.Remove(successorTaskType);
                }

            return finalUpstreamProviderTaskIdentifiers;
        }

        #endregion

        #region Private Data Query Methods

        /// <summary>
        /// Invokes RetrieveData on the upstream provider with the connection key. The provider
        /// fills the Output object, and a null result is possible.
        /// </summary>
        private static DataReference RetrieveData(DataReference upstreamProvider, Guid connectionKey)
        {
            var dataOutput = new Output<DataReference>();

            var parameters = new ArgumentDictionary
            {
                {"ConnectionKey", connectionKey},
                {"Data", dataOutput}
            };

            CurrentContext.AsWriteContext.InvokeMethodAndWait(upstreamProvider, "RetrieveData", parameters);

            return dataOutput.Get();
        }

        private static TaskScope CreateTaskScope(DataObjectContainer consumingTaskContainer,
            TaskOutput upstreamTaskOutput, DataReference upstreamNonTaskOutput, Guid upstreamNonTaskProviderIdentifer,
            IEnumerable<UpstreamOutputInformation> removedNonTaskUpstreamOutputObjects, bool connectionRemoved)
        {
            // The anchor is null whenever there is no query context with a project (see
            // GetAnchorObject).
            var taskScope = new TaskScope(GetAnchorObject(consumingTaskContainer));

            if (upstreamTaskOutput != null)
                foreach (var downstreamConsumer in upstreamTaskOutput.AllOutputObjects)
                    taskScope.AddInputObjectforDownstream(downstreamConsumer);

            taskScope.UpstreamTaskHasBeenDisconnected = connectionRemoved;

            if (upstreamNonTaskOutput != null)
                taskScope.AddNonTaskUpstreamOutputObject(upstreamNonTaskOutput, upstreamNonTaskProviderIdentifer);

            foreach (var removedNonTaskUpstreamOutputObject in removedNonTaskUpstreamOutputObjects)
                taskScope.AddRemovedUpstreamOutputObjects(removedNonTaskUpstreamOutputObject);

            return taskScope;
        }

        /// <summary>
        /// Gets the anchor object for the consuming container
        /// </summary>
        /// <param name="consumingTaskContainer"></param>
        /// <returns></returns>
        public static UserObject GetAnchorObject(DataObjectContainer consumingTaskContainer)
        {
            var consumingTask = TaskContainerHelper.GetTaskForContainer(consumingTaskContainer);

            // Binds through the current project, unlike TryGetAnchorObject, which binds the task
            // anchor directly.
            if (CurrentContext.IsQueryContext && CurrentContext.AsQueryContext.Project != null)
                return CurrentContext.AsQueryContext.Project.Bind<UserObject>(consumingTask.Anchor);

            return null;
        }

        /// <summary>
        /// Tries to get the anchor object for the consuming container without throwing
        /// No data transfer performed
        /// </summary>
        /// <param name="consumingTaskContainer"></param>
        /// <param name="anchor"></param>
        /// <returns></returns>
        public static bool TryGetAnchorObject(DataObjectContainer consumingTaskContainer, out UserObject anchor)
        {
            if (TaskContainerHelper.TryGetTaskForContainer(consumingTaskContainer, out var consumingTask) && CurrentContext.IsQueryContext && CurrentContext.AsQueryContext.Project != null)
            {
                anchor = consumingTask.Anchor.Bind<UserObject>();
                return true;
            }

            anchor = null;
            return false;
        }

        private static TaskScope GetTaskScopeForUpstreamContainer(DataObjectContainer consumingTaskContainer,
            ContainerInputConnection inputConnection)
        {
            TaskOutput upstreamTaskOutput = null;
            DataReference upstreamNonTaskOutput = null;

            if (inputConnection != null)
            {
                var retrievedData = RetrieveData(inputConnection.UpstreamProviderDataEntity,
                    inputConnection.ConnectionIdentifier);

                if (retrievedData != null)
                {
                    //retrievedData will be a TaskOutput object if the upstream provider is a task, and we should add all of its outputs to the TaskScope
                    if (TaskComponentCreationHelper.IsTaskContainerType(inputConnection.UpstreamProviderDataContainer.Type))
                        using (ContainerLockHelper.TakeReadLockIfNecessary(retrievedData.Container))
                        {
                            upstreamTaskOutput = retrievedData.Bind<TaskOutput>();
                        }
                    else
                        upstreamNonTaskOutput = retrievedData;
                }
            }

            // A regular input scope never carries removed outputs and never marks the connection
            // as removed.
            return CreateTaskScope(consumingTaskContainer, upstreamTaskOutput, upstreamNonTaskOutput,
                inputConnection.ConnectionIdentifier, Enumerable.Empty<UpstreamOutputInformation>(), false);
        }

        private static void CallRefreshMethodWithCorrectContainerLock(TaskMetadata taskMetadata,
            TaskScope taskScope)
        {
            // The metadata decides whether the refresh method needs the anchor container
            // write-locked; the call is otherwise identical.
            if (taskMetadata.RefreshMethodRequiresWriteLockBeforeCalling)
                using (ContainerLockHelper.TakeWriteLockIfNecessary(taskScope.GetAnchorObject().Container
                    .ContainerReference))
                {
                    taskMetadata.RefreshMethod(taskScope);
                }
            else
                taskMetadata.RefreshMethod(taskScope);
        }

        private static TaskScope GetCombinedTaskScopeForContainer(DataObjectContainer containerToUpdate)
        {
            var taskScopes = new List<TaskScope>();
            var inputConnectionObject =
                containerToUpdate.GetDataObjectsByType<ContainerInputConnections>().FirstOrDefault();
            // Without an input connections object, the combined scope holds only the anchor and no
            // inputs.
            if (inputConnectionObject != null)
                foreach (var inputConnection in inputConnectionObject.BuildConnectionSet())
                    taskScopes.Add(GetTaskScopeForUpstreamContainer(containerToUpdate, inputConnection));

            return TaskScope.CombineScopes(GetAnchorObject(containerToUpdate), taskScopes);
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///     Gets a bool indicating if a task reference is anywhere in the given reference's list of predecessors.
        /// </summary>
        /// <param name="startingTaskReference">The task containing the list of predecessors</param>
        /// <param name="taskToFindReference">
        ///     The task to check that we don't create connections with if this task is already an
        ///     upstream provider
        /// </param>
        private static bool IsTaskInAnyUpstreamPredecessorList(DataReference startingTaskReference,
            DataReference taskToFindReference)
        {
            // Walks the Predecessors chain depth-first with no visited set, so it ends only while
            // the predecessor graph is acyclic. It returns true when taskToFindReference can be
            // reached from startingTaskReference through Predecessors. The filters call it so that
            // they never offer a connection that would make an existing predecessor also a
            // successor.
            foreach (var predecessor in startingTaskReference.Bind<Task>().Predecessors)
                if (predecessor == taskToFindReference || IsTaskInAnyUpstreamPredecessorList(predecessor, taskToFindReference))
                    return true;
            return false;
        }

        private static string CreateMessageForCallUpdateForTaskExceptions(DataObjectContainer containerToUpdate,
            TaskMetadata taskMetadata)
        {
            // To get a more detailed exception message we see whether the anchor object has inputs that are anchors for a task and then check the input anchor status
            // Since we want to know what the input objects are with problems we look at all the possible inputs anchor objects to the root object whose anchor status is not up to date
            var consumingTask = TaskContainerHelper.GetTaskForContainer(containerToUpdate);

            var inputAnchorObjectsWithProblemsString = new List<string>();
            string exceptionMessage;

            using (ContainerLockHelper.TakeReadLockIfNecessary(consumingTask.Anchor.Container))
            {
                var consumingAnchor = consumingTask.Anchor.Bind<UserObject>();
                var simulationSettingsForConsumingAnchor =
                    TaskQueryLogic.GetSimulationSettingUserObjects(consumingAnchor);
                var independentUntilReferencedObjects =
                    TaskQueryLogic.GetIndependentUntilReferencedUserObjects(consumingAnchor);
                var potentialProblemObjects =
                    simulationSettingsForConsumingAnchor.Union(independentUntilReferencedObjects);

                foreach (var childOfSimulationSettings in potentialProblemObjects)
                {
                    var describeAsGone = false;
                    var describeAsProblem = false;
                    string goneString = null;
                    string problemString = null;
                    var provideGeneratedData = childOfSimulationSettings as IProvideGeneratedData;

                    // Only Invalid and NotSupported count as problems; any other validation state
                    // adds no line.
                    switch (childOfSimulationSettings.GetState().ValidationState)
                    {
                        case ValidationState.Invalid:
                            problemString = Message.Format("is invalid");
                            describeAsProblem = true;
                            break;

                        case ValidationState.NotSupported:
                            problemString = Message.Format("is not supported");
                            describeAsProblem = true;
                            break;
                    }

                    // The generated-data check is independent of validation, so one object can add
                    // two lines.
                    if (provideGeneratedData != null)
                        switch (provideGeneratedData.GeneratedDataInfo.GeneratedDataState)
                        {
                            case GeneratedDataState.Needed:
                                goneString = Message.Format("needs generated data.");
                                describeAsGone = true;
                                break;

                            case GeneratedDataState.PartiallyUpToDate:
                                goneString = Message.Format("has partially generated data.");
                                describeAsGone = true;
                                break;

                            case GeneratedDataState.Stale:
                                goneString = Message.Format("has obsolete data.");
                                describeAsGone = true;
                                break;
                        }

                    if (describeAsGone)
                    {
                        var message = childOfSimulationSettings.DisplayText + " " + goneString;
                        inputAnchorObjectsWithProblemsString.Add(Message.Format(message));
                    }

                    if (describeAsProblem)
                    {
                        var message = childOfSimulationSettings.DisplayText + " " + problemString;
                        inputAnchorObjectsWithProblemsString.Add(Message.Format(message));
                    }
                }
            }

            exceptionMessage = Message.Format("The " + taskMetadata.LongDisplayName +
                                              " task is not up to date, errors may have occurred. See the messages for more details.");
            // The header line is chosen by count. With no problem objects, only the first sentence
            // is returned.
            if (inputAnchorObjectsWithProblemsString.Count == 1)
                exceptionMessage = exceptionMessage + Environment.NewLine +
                                   "The following object caused the problem:";
            else if (inputAnchorObjectsWithProblemsString.Count > 1)
                exceptionMessage = exceptionMessage + Environment.NewLine +
                                   "The following objects caused the problem:";

            foreach (var problemString in inputAnchorObjectsWithProblemsString)
                exceptionMessage = exceptionMessage + Environment.NewLine + problemString;
            
            return exceptionMessage;
        }

        private static bool AreAllUpstreamOutputsTaken(DataReference upstreamTaskReference,
            string downstreamTaskIdentifier)
        {
            var upstreamTask = upstreamTaskReference.Bind<Task>();
            var upstreamTaskMetadata = TaskRepository.GetTaskMetadata(upstreamTask);

            // With no Output type, or an output object that is not a TaskDataTransferProvider,
            // outputs are never considered taken.
            if (!string.IsNullOrEmpty(upstreamTaskMetadata.Output))
                if (upstreamTask.Container.GetDataObjectsByType(upstreamTaskMetadata.Output).FirstOrDefault() is
                    TaskDataTransferProvider trProvider)
                    return trProvider.AreAllOutputsTaken(downstreamTaskIdentifier);
            return false;
        }

        internal static bool CanAcceptUpstreamTaskAsInput(string upstreamTaskIdentifier, TaskGroup downstreamTaskGroup)
        {
            var upstreamTaskMetadata = TaskRepository.GetTaskMetadata(upstreamTaskIdentifier);
            
            // An unknown upstream type, or one with no output, is always accepted.
            if (string.IsNullOrEmpty(upstreamTaskMetadata?.Output))
                return true;

            var taskGroupMetadata = TaskGroupRepository.Instance.GetTaskGroupMetadata(downstreamTaskGroup.TaskGroupType);

            // If the group metadata puts providers A and B in one restriction list and a task in
            // the group already has an A predecessor, then a candidate A or B returns false.
            if (!taskGroupMetadata.InputProvidersThatAreRestrictedToOneInput.Any(
                    x => x.Contains(upstreamTaskMetadata.TaskMetadataIdentifier)))
                return true;

            foreach (var task in downstreamTaskGroup.GetTasks())
            {
                foreach (var predecessorGroup in task.PredecessorGroupsAsTasks)
                {
                    foreach (var predecessorInGroup in predecessorGroup)
                        foreach (var inputGroupRequirementList in
                                 taskGroupMetadata.InputProvidersThatAreRestrictedToOneInput)
                            if (inputGroupRequirementList.Contains(predecessorInGroup.TaskType) &&
                                inputGroupRequirementList.Contains(upstreamTaskIdentifier))
                                return false;
                }
            }

            return true;
        }

        private static bool UpstreamTaskIsCreatableFromDownstreamTask(DataReference upstreamTaskReference,
            DataReference downstreamTaskReference, TaskProjectSchematicQueryLogic queryHelper)
        {
            var downstreamComponent = queryHelper.GetComponentForTask(downstreamTaskReference);
            var componentsWeCanSatisfyInput = queryHelper.GetProviderCandidatesForComponentInSystem(downstreamComponent);
            var upstreamTask = upstreamTaskReference.Bind<Task>();
            var upstreamTaskGroup = TaskGroupQueryLogic.GetTaskGroupForTask(upstreamTask);
            var downstreamTask = downstreamTaskReference.Bind<Task>();
            var downstreamTaskGroup = TaskGroupQueryLogic.GetTaskGroupForTask(downstreamTask);
            // A downstream task in a different group from the upstream task, or an ungrouped
            // upstream task, can connect only if the downstream task is one of its group's
            // input-accepting tasks.
            if (downstreamTaskGroup != null && upstreamTaskGroup != downstreamTaskGroup &&
                !TaskGroupProjectSchematicHelper.GetTasksWhichAcceptInput(downstreamTaskGroup)
                    .Contains(downstreamTask)
               )
                return false;
            // Candidates come from the component's provider list by BaseName and are filtered with
            // the outside-of-group exclusion turned off. The upstream passes only if its task type
            // survives that filter.
            return FilterPossibleNewUpstreamProviders(downstreamTaskReference,
                componentsWeCanSatisfyInput.Select(dref => dref.BaseName), false).Any(x => x == upstreamTask.TaskType);
        }

        private static void ResetTaskOutputObject(DataObjectContainer taskContainer)
        {
            ResetAndReturnTaskOutputObject(taskContainer);
        }

        private static TaskOutput ResetAndReturnTaskOutputObject(DataObjectContainer taskContainer)
        {
            var taskOutput = new TaskOutput();

            // All existing TaskOutput objects are deleted before the new one is added, so the
            // container ends with exactly this one. Callers keep the returned instance to wire it
            // up later.
            using (ContainerLockHelper.TakeWriteLockIfNecessary(taskContainer.ContainerReference))
            {
                //Delete the task output and add a new one
                foreach (var existingTaskOutput in taskContainer.GetDataObjectsByType<TaskOutput>())
                    taskContainer.DeleteDataObject(existingTaskOutput);
                taskContainer.AddDataObject(taskOutput);
            }

            return taskOutput;
        }

        #endregion
    }
}

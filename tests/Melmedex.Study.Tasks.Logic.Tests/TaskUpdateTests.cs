/*
 * Tests for running a task's update, refresh and clean callbacks through CallUpdateForTask,
 * CallRefreshForTask and CallCleanForTask. Build makes a Mesh task whose "MeshData" output feeds a
 * Solution task and returns the Solution metadata, so tests can swap its callbacks. The tests
 * check which messages an update clears and how the save-messages feature changes that, and the
 * failure text that names objects at fault. They also check that refresh runs only for changes
 * from a connected upstream container, that removed upstream outputs are handed over once, and
 * that clean empties the output. Finally, the write-lock flags decide whether the anchor
 * container's lock is held during each callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Melmedex.Core.DataModel.DataContainers;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Messaging.Commands;
using Melmedex.Core.Messaging.MessageStorage;
using Melmedex.ProjectSchematic.Data;
using Melmedex.Study.Common;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.SolverManager;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Input;
using Xunit;
using static Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration.TaskProjectSchematicHelper;
using static Melmedex.Study.Tasks.Logic.Tests.TestStudy;
using static Melmedex.Study.Core.State.GeneratedDataState;
using static Melmedex.Study.Core.State.ValidationState;

namespace Melmedex.Study.Tasks.Logic.Tests
{
    public class TaskUpdateTests
    {
        /// <summary>
        /// Objects the solver manager's state provider has recorded as refreshed, used to see
        /// whether the downstream anchor was refreshed.
        /// </summary>
        private static IEnumerable<UserObject> Refreshed => SolverManagerClient.Instance.StateProvider.RefreshedObjects;

        /// <summary>
        /// The stub update on the mesh ends in UpToDate when messages are not saved and in
        /// PartiallyUpToDate when they are.
        /// </summary>
        [Theory]
        [InlineData(false, UpToDate)]
        [InlineData(true, PartiallyUpToDate)]
        public void UpdateClearsMessagesAndHandsOutputsDownstream(bool saveMessages, GeneratedDataState endState)
        {
            var (up, down, metadata) = Build();
            var commandRan = false;
            // The mesh update sets its anchor state and queues an invocation. commandRan later
            // shows that queued invocations are run.
            TaskRepository.GetTaskMetadata(up).UpdateMethod = (scope, invocations, _, _) =>
            {
                scope.GetAnchorObject().GeneratedDataInfo.GeneratedDataState = endState;
                invocations.Add(() => commandRan = true);
            };
            var inputs = new List<UserObject>();
            metadata.UpdateMethod = (scope, _, _, _) => inputs.AddRange(scope.InputObjects);
            // Message sources that belong to the mesh task: its anchor, its container, and the
            // schematic components of the container and of the anchor's container.
            var sources = new object[]
            {
                AnchorOf(up).GetDataReference(), up.ContainerReference,
                SchematicContainer.Current.GetComponentsForContainer(up.ContainerReference).Single(),
                SchematicContainer.Current.GetComponentsForContainer(AnchorOf(up).Container.ContainerReference).Single()
            };
            // "old" is also posted with a null source, a message tied to no task, so the test can
            // tell whether unrelated messages survive.
            sources.Append(null).ToList().ForEach(source => MessageStore.Add(source, "old"));
            MessageStore.Add(down.ContainerReference, "other task", isProblem: true);

            Features.Current.SetFeatureState("ASim.SaveMessagesDuringTaskUpdate", saveMessages);
            try
            {
                Update(up);
                // With saving off, the update also clears the null-source message and the other
                // task's problem. With saving on, both survive, and the mesh's own sources are
                // cleared in both rows.
                Assert.Equal(saveMessages, MessageStore.GetMessages(null).Contains("old"));
                Assert.Equal(saveMessages, MessageStore.GetMessages(down.ContainerReference).Contains("other task"));
                Assert.All(sources, source => Assert.Empty(MessageStore.GetMessages(source)));
            }
            finally
            {
                Features.Current.SetFeatureState("ASim.SaveMessagesDuringTaskUpdate", false);
                // Clears every message, problems included, so no message outlives this test.
                ClearMessagesBySourceCommand.InvokeAndWait(null, ClearMessagesOption.IncludingProblems);
            }

            Assert.True(commandRan);
            // The downstream update only records inputs and does not set state, so the anchor is
            // marked up to date first. Otherwise the update would fail as in the next test.
            SetState(down, UpToDate);
            Update(down);
            // The Solution's inputs are the mesh anchor, the object that the mesh's output method
            // put into its output.
            Assert.Equal(new[] { AnchorOf(up) }, inputs);
        }

        [Fact]
        public void FailedUpdateNamesTheTaskAndTheObjectsAtFault()
        {
            var (_, down, metadata) = Build();
            // The update leaves the anchor state untouched, so the anchor is not up to date after
            // it and every call below throws.
            metadata.UpdateMethod = (_, _, _, _) => { };
            var anchor = AnchorOf(down);
            var heading = "The Solution task is not up to date, errors may have occurred. See the messages for more details.";
            // One invalid child gives the singular heading line followed by its reason.
            Child(anchor, "Sizing", UpToDate, Invalid);

            Assert.Equal(
                string.Join(Environment.NewLine, heading, "The following object caused the problem:", "Sizing is invalid"),
                Assert.Throws<UserReadableFailureException>(() => Update(down)).Message);

            Child(anchor, "Method", UpToDate, NotSupported);
            Child(anchor, "Inflation", Needed);
            // The Geometry object sits beside the anchor, not under it, and is reached only
            // through the anchor's reference. It is still listed, so referenced objects are
            // checked as well as children.
            anchor.AddReference(Child(anchor.Parent, "Geometry", Stale));

            Assert.Equal(
                string.Join(Environment.NewLine, heading, "The following objects caused the problem:", "Sizing is invalid",
                    "Method is not supported", "Inflation needs generated data.", "Geometry has obsolete data."),
                Assert.Throws<UserReadableFailureException>(() => Update(down)).Message);
        }

        [Fact]
        public void RefreshRunsOnlyForModifiedConnections()
        {
            var (up, down, metadata) = Build();
            var calls = new List<TaskScope>();
            metadata.RefreshMethod = calls.Add;
            Update(up);

            // One entry comes from the Solution container itself and the other has an output type
            // Solution does not consume. Neither matches a connection, so the callback is not
            // called and the anchor is not refreshed.
            CallRefreshForTask(down, metadata, Modified(("MeshData", down), ("Other", up)));
            Assert.Empty(calls);
            Assert.DoesNotContain(AnchorOf(down), Refreshed);

            // MeshData from the mesh matches the connection, so the callback runs once with the
            // mesh anchor as input.
            CallRefreshForTask(down, metadata, Modified(("MeshData", up)));
            Assert.Equal(new[] { AnchorOf(up) }, Assert.Single(calls).InputObjects);
            Assert.Contains(AnchorOf(down), Refreshed);
        }

        [Fact]
        public void RefreshFirstPassesRemovedOutputsThenForgetsThem()
        {
            var (up, down, metadata) = Build();
            var calls = new List<TaskScope>();
            metadata.RefreshMethod = calls.Add;
            var connections = down.GetDataObjectsByType<TaskContainerConnections>().Single();
            var removed = new UpstreamOutputInformation(AnchorOf(up).GetDataReference());

            // A removed-output record makes refresh call the callback even with no changed
            // sources, and hand it the record.
            connections.AddRemovedUpstreamOutputInformation(removed);
            CallRefreshForTask(down, metadata, Modified());
            Assert.Equal(new[] { removed }, Assert.Single(calls).RemovedUpstreamOutputObjects);
            Assert.Contains(AnchorOf(down), Refreshed);

            connections.AddRemovedUpstreamOutputInformation(removed);
            // The record is added again and handed to the next refresh. The third refresh, with
            // none left, still reaches the callback but with the disconnected flag false, so each
            // record is used once.
            CallRefreshForTask(down, metadata, Modified(("MeshData", up)));
            CallRefreshForTask(down, metadata, Modified());
            Assert.Equal(new[] { true, true, false }, calls.Select(scope => scope.UpstreamTaskHasBeenDisconnected));
        }

        [Fact]
        public void CleanEmptiesTheOutputAndPassesTheInputs()
        {
            var (up, down, metadata) = Build();
            var inputs = new List<UserObject>();
            metadata.CleanMethod = scope => inputs.AddRange(scope.InputObjects);
            // Both tasks are updated so the Solution output holds an object for clean to remove.
            Update(up);
            Update(down);

            CallCleanForTask(down, metadata, Modified());

            Assert.Empty(Assert.Single(down.GetDataObjectsByType<TaskOutput>()).OutputObjects);
            Assert.Equal(new[] { AnchorOf(up) }, inputs);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MethodsHoldTheAnchorLockWhenTheFlagsAskIt(bool locked)
        {
            var (up, down, metadata) = Build();
            // Reads the anchor container's non-public SyncRoot by reflection. Monitor.IsEntered
            // then tells whether the calling thread holds that lock inside each callback.
            var syncRoot = typeof(DataObjectContainer).GetProperty("SyncRoot", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(AnchorOf(down).Container);
            var held = new List<bool>();
            metadata.RefreshMethodRequiresWriteLockBeforeCalling = locked;
            metadata.CleanMethodRequiresWriteLockBeforeCalling = locked;
            metadata.UpdateMethodRequiresWriteLockBeforeCalling = locked;
            metadata.RefreshMethod = metadata.CleanMethod = scope => held.Add(Monitor.IsEntered(syncRoot));
            metadata.UpdateMethod = (_, _, _, _) => held.Add(Monitor.IsEntered(syncRoot));
            // Needed so the update below does not fail, since this update method does not set
            // state.
            SetState(down, UpToDate);

            CallRefreshForTask(down, metadata, Modified(("MeshData", up)));
            CallCleanForTask(down, metadata, Modified());
            Update(down);

            // One entry per call, in the order refresh, clean, update, each matching the flag.
            Assert.Equal(new[] { locked, locked, locked }, held);
        }

        /// <summary>
        /// Mesh outputs MeshData and Solution consumes it, so Connect can link them. The returned
        /// metadata is the Solution's.
        /// </summary>
        private static (TaskDataContainer Up, TaskDataContainer Down, TaskMetadata Metadata) Build()
        {
            var study = new TestStudy();
            study.Register("Mesh", "MeshData");
            var metadata = study.Register("Solution", null, "MeshData");
            var up = study.CreateTask("Mesh");
            var down = study.CreateTask("Solution");
            Connect(up, down);
            return (up, down, metadata);
        }

        private static void Update(TaskDataContainer container) =>
            CallUpdateForTask(container, TaskRepository.GetTaskMetadata(container), null, null);

        /// <summary>
        /// Maps each output type to a one-item list holding the container's reference. Repeating a
        /// type in one call throws from ToDictionary.
        /// </summary>
        private static SourceContainerDictionary Modified(params (string Type, TaskDataContainer Container)[] entries) =>
            new SourceContainerDictionary(entries.ToDictionary(entry => entry.Type, entry => new[] { entry.Container.ContainerReference }.ToList()));

        /// <summary>
        /// Creates a named child under the parent with the given data state. Validation defaults to
        /// Valid unless a failing state is wanted.
        /// </summary>
        private static UserObject Child(UserObject parent, string name, GeneratedDataState data, ValidationState validation = Valid)
        {
            var child = CreationFactory.CreateEntity(name, parent);
            child.GetState().ValidationState = validation;
            child.GeneratedDataInfo.GeneratedDataState = data;
            return child;
        }
    }
}

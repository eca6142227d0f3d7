/*
 * Tests the task-group helpers on a study whose Geometry, Mesh and Solve task types are registered
 * in the constructor. RecordingMonitor writes each progress call as a string, so the tests can
 * compare the exact sequence of Begin, Sub and End calls and check that no event handler is left
 * attached. Other tests register groups with given input and output task types, build tasks with
 * TestStudy, and check display names, the input and output tasks of a group, which groups can be
 * connected, and which tasks upstream of a group are interrupted.
 */
using System;
using System.Collections.Generic;
using Melmedex.Core.Commands;
using Melmedex.Core.ProgressMonitoring;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.State;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.Logic.Groups;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.Adapters;
using Xunit;
using static Melmedex.Study.Tasks.Logic.Groups.TaskGroupProjectSchematicHelper;
using static Melmedex.Study.Tasks.Logic.Tests.TestStudy;

namespace Melmedex.Study.Tasks.Logic.Tests
{
    public class TaskGroupTests
    {
        /// <summary>
        /// Empty type list for the group registrations that need none.
        /// </summary>
        private static readonly string[] None = new string[0];

        private readonly TestStudy _study = new TestStudy();

        public TaskGroupTests()
        {
            _study.Register("Geometry", "Geometry");
            _study.Register("Mesh", "Mesh", "Geometry");
            _study.Register("Solve", "Solve", "Mesh");
        }

        [Fact]
        public void RunsOperationOnEachLeafTaskWithItsShare()
        {
            var monitor = new RecordingMonitor();
            var leaves = new List<string>();

            // Expected durations add up to 4 units, so Mesh's share of 100 is 1/4, which is 25,
            // and Solve's is 2/4, which is 50; these are the two Sub calls the monitor records.
            Perform(monitor, SolutionGroup(), (context, subMonitor, leaf, command, query) => leaves.Add(leaf.Bind<Task>().TaskType));

            Assert.Equal(new[] { "Mesh", "Solve" }, leaves);
            Assert.Equal(new[] { "Begin Updating... 100", "Sub 25", "Sub 50", "End" }, monitor.Calls);
            // Handlers hooked onto the monitor during the run must be removed when it ends.
            Assert.False(monitor.HasHandlers);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        [InlineData(null)]
        public void StopsAfterCancelOrInterruptAndAlwaysEnds(bool? cancel)
        {
            var monitor = new RecordingMonitor();
            var runs = 0;

            // true cancels, false interrupts and null throws. Record.Exception catches the throw,
            // so every case reaches the asserts: only the first leaf runs and End is still the
            // last call.
            Record.Exception(() => Perform(monitor, SolutionGroup(), (context, subMonitor, leaf, command, query) =>
            {
                runs++;
                monitor.Stop(cancel ?? throw new InvalidOperationException());
            }));

            Assert.Equal(1, runs);
            Assert.Equal("End", monitor.Calls[^1]);
            Assert.False(monitor.HasHandlers);
        }

        [Fact]
        public void CatalogueGivesNamesAndThrowsForUnknownGroup()
        {
            // Solution has no short name, so asking for its short name is expected to give its
            // long name.
            _study.RegisterGroup("Meshing", None, None, None).ShortDisplayName = "Mesh";
            _study.RegisterGroup("Solution", None, None, None).LongDisplayName = "Fluid Solution";

            Assert.Equal(new[] { "Meshing", "Solution" }, GetEnabledTaskGroupIdentifiers());
            Assert.Equal("Fluid Solution", GetLongDisplayNameForTaskGroup("Solution"));
            Assert.Equal("Mesh", GetShortDisplayNameForTaskGroup("Meshing"));
            Assert.Equal("Fluid Solution", GetShortDisplayNameForTaskGroup("Solution"));
            const string message = "There is no task group which matches the identifier Script.";
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => GetLongDisplayNameForTaskGroup("Script")).Message);
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => GetShortDisplayNameForTaskGroup("Script")).Message);
        }

        [Fact]
        public void GivesGroupInputAndOutputTasks()
        {
            // The third and fourth arguments give the group's input and output task types, as the
            // two asserts below show.
            _study.RegisterGroup("Solution", None, new[] { "Geometry" }, new[] { "Solve" });
            var geometry = _study.CreateTask("Geometry");
            var solve = _study.CreateTask("Solve");
            var group = Group("Solution", geometry, _study.CreateTask("Mesh"), solve);

            Assert.Equal(new[] { TaskOf(geometry) }, GetTasksWhichAcceptInput(group));
            Assert.Equal(new[] { TaskOf(solve) }, GetTasksWhichProvideOutput(group));
        }

        [Fact]
        public void FindsGroupsThatCanConnect()
        {
            // Geometry may feed only one Mesh and already feeds one, and Mesh may not be both
            // before and after a Solve. The expectations below therefore offer only Solution
            // downstream of geometry and only Meshing upstream of mesh.
            TaskRepository.GetTaskMetadata("Geometry").AllowOnlyOneConsumerOfTheseTypes = new[] { "Mesh" };
            TaskRepository.GetTaskMetadata("Mesh").TaskIdentifiersWhichCannotBeBothAPredecessorAndASuccessor = new[] { "Solve" };
            _study.RegisterGroup("Meshing", None, new[] { "Mesh" }, new[] { "Mesh" });
            _study.RegisterGroup("Solution", None, new[] { "Solve" }, new[] { "Solve" });
            var geometry = _study.CreateTask("Geometry");
            var mesh = _study.CreateTask("Mesh");
            Connect(geometry, mesh);
            Connect(mesh, _study.CreateTask("Solve"));
            var both = new[] { "Mesh", "Solve" };

            Assert.Equal(new[] { "Meshing", "Solution" }, GetTaskGroupsWhichHaveInputTasksOfTheGivenTypes(both));
            Assert.Equal(new[] { "Solution" }, GetTaskGroupsWhichHaveOutputTasksOfTheGivenTypes(new[] { "Geometry", "Solve" }));
            Assert.Equal(new[] { "Solution" }, GetAvailableDownstreamTaskGroupsBasedOnContext(ReferenceOf(geometry), both));
            Assert.Equal(new[] { "Meshing" }, GetAvailableUpstreamTaskGroupsBasedOnContext(ReferenceOf(mesh), both));
        }

        [Fact]
        public void FindsUpstreamInterruptedTasksOutsideTheGroup()
        {
            _study.RegisterGroup("Solution", None, new[] { "Mesh" }, new[] { "Solve" });
            var geometry = _study.CreateTask("Geometry");
            var mesh = _study.CreateTask("Mesh");
            var solve = _study.CreateTask("Solve");
            Connect(geometry, mesh);
            Connect(mesh, solve);
            var group = Group("Solution", mesh, solve).GetDataReference();
            // Mesh is inside the group, so its partial state alone does not count as upstream.
            SetState(mesh, GeneratedDataState.PartiallyUpToDate);

            Assert.False(HasUpstreamInterruptedTask(group));

            SetState(geometry, GeneratedDataState.PartiallyUpToDate);

            Assert.True(HasUpstreamInterruptedTask(group));
            Assert.Equal(new[] { ReferenceOf(geometry) }, GetUpstreamInterruptedTasks(group));
            // The variant that includes the group adds mesh after geometry.
            Assert.Equal(new[] { ReferenceOf(geometry), ReferenceOf(mesh) }, GetUpstreamInterruptedTasksIncludingGivenTaskGroup(group));
        }

        /// <summary>
        /// The group's Solve is a new task, not the Solve that is connected after Mesh.
        /// </summary>
        private TaskGroup SolutionGroup()
        {
            var metadata = _study.RegisterGroup("Solution", None, None, None);
            metadata.ExpectedTaskDurations = new Dictionary<string, double> { ["Geometry"] = 1, ["Mesh"] = 1, ["Solve"] = 2 };
            var geometry = _study.CreateTask("Geometry");
            var mesh = _study.CreateTask("Mesh");
            Connect(geometry, mesh);
            Connect(mesh, _study.CreateTask("Solve"));
            return Group("Solution", geometry, mesh, _study.CreateTask("Solve"));
        }

        /// <summary>
        /// Runs the operation with a protected context and the project schematic command and query
        /// adapters.
        /// </summary>
        private static void Perform(IProgressMonitor monitor, TaskGroup group, LeafTaskDelegate operation)
        {
            TaskGroupLeafTaskOperationHelper.PerformGivenOperationOnLeafTasksInGroup(
                CurrentContext.AsProtectedContext, monitor, group.GetDataReference(), new ProjectSchematicCommandAdapter(), new TaskProjectSchematicQueryLogic(), operation);
        }

        /// <summary>
        /// Sub monitors are new recorders whose calls are not written to this one's Calls; Stop
        /// raises the cancel event or the interrupt event, only one of the two.
        /// </summary>
        private sealed class RecordingMonitor : IProgressMonitor
        {
            public event ProgressCancelledHandler ProgressCancelled;

            public event ProgressInterruptedHandler ProgressInterrupted;

            public List<string> Calls { get; } = new List<string>();

            public bool HasHandlers => ProgressCancelled != null || ProgressInterrupted != null;

            public void BeginTask(string name, double totalWork) => Calls.Add($"Begin {name} {totalWork}");

            public void EndTask() => Calls.Add("End");

            public IProgressMonitor CreateSubProgressMonitor(double work)
            {
                Calls.Add($"Sub {work}");
                return new RecordingMonitor();
            }

            public void Stop(bool cancel)
            {
                if (cancel)
                {
                    ProgressCancelled?.Invoke(this);
                }
                else
                {
                    ProgressInterrupted?.Invoke(this);
                }
            }
        }
    }
}

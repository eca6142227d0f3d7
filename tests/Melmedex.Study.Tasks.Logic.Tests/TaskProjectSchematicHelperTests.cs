/*
 * Tests for the schematic helper that turns task state into component state, decides whether
 * inputs are ready, follows predecessors to interrupted tasks, lists enabled task types, and
 * filters which existing or new tasks may be connected. The constructor registers task types
 * chained by output type (Geometry "Geo" to Mesh "MeshData" to Physics Definition "Phys", which
 * trades with Solution "Sol", and Sol feeds Results Evaluation and Shape). It also registers a
 * "Physics Solution" group. Tests then change the shared TaskRepository metadata, and turn the
 * "TestGate" feature on only inside try/finally, so it is off again for later tests. The Down, Up
 * and Connectable helpers turn containers, tasks and groups into data references and call the
 * filters from both sides.
 */
using System;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.ProjectSchematic;
using Melmedex.Study.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Xunit;
using static Melmedex.Study.Tasks.Logic.Tests.TestStudy;
using Helper = Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration.TaskProjectSchematicHelper;

namespace Melmedex.Study.Tasks.Logic.Tests
{
    public class TaskProjectSchematicHelperTests
    {
        private const string Feature = "TestGate";
        /// <summary>
        /// xUnit creates a new test-class instance for each test, so every test starts with its own
        /// project and registries.
        /// </summary>
        private readonly TestStudy _study = new TestStudy();

        public TaskProjectSchematicHelperTests()
        {
            _study.Register("Geometry", "Geo");
            _study.Register("Mesh", "MeshData", "Geo");
            // Each input type becomes a separate required input, so Physics Definition needs both
            // MeshData and Sol. Solution consumes Phys, so the two types can feed each other.
            _study.Register("Physics Definition", "Phys", "MeshData", "Sol");
            _study.Register("Solution", "Sol", "Phys");
            _study.Register("Results Evaluation", null, "Sol");
            _study.Register("Shape", null, "Sol");
            // The group holds both physics task types. Physics Definition is its input task and
            // Solution its output task.
            _study.RegisterGroup("Physics Solution", new[] { "Physics Definition", "Solution" }, new[] { "Physics Definition" }, new[] { "Solution" });
        }

        /// <summary>
        /// An invalid anchor gives AttentionRequired even with up-to-date data. A valid anchor maps
        /// Needed to UpdateRequired, and PartiallyUpToDate and UpToDate to the states of the same
        /// name. The helper is called with a container, a container reference and a task to show
        /// that all three give the same answer.
        /// </summary>
        [Theory]
        [InlineData(ValidationState.Invalid, GeneratedDataState.UpToDate, State.AttentionRequired)]
        [InlineData(ValidationState.Valid, GeneratedDataState.Needed, State.UpdateRequired)]
        [InlineData(ValidationState.Valid, GeneratedDataState.PartiallyUpToDate, State.PartiallyUpToDate)]
        [InlineData(ValidationState.Valid, GeneratedDataState.UpToDate, State.UpToDate)]
        public void ComponentStateComesFromTheAnchor(ValidationState validation, GeneratedDataState data, State expected)
        {
            var task = Create("Geometry");
            AnchorOf(task).GetState().ValidationState = validation;
            SetState(task, data);

            Assert.Equal(expected, Helper.GetComponentStateForTask(task).State);
            Assert.Equal(expected, Helper.GetComponentStateForTask(task.ContainerReference).State);
            Assert.Equal(expected == State.UpToDate, Helper.IsTaskUpToDate(task.ContainerReference));
            Assert.Equal(expected == State.PartiallyUpToDate, Helper.IsTaskPartiallyUpToDate(TaskOf(task)));
        }

        /// <summary>
        /// The mesh has two providers, and geometry is always up to date. The other provider is
        /// Needed in the first row, which blocks generation, and PartiallyUpToDate in the second,
        /// which counts as interrupted and allows it.
        /// </summary>
        [Theory]
        [InlineData(GeneratedDataState.Needed, false)]
        [InlineData(GeneratedDataState.PartiallyUpToDate, true)]
        public void InputsAreReadyOnlyWhileEveryProviderIsUpToDateOrInterrupted(GeneratedDataState state, bool ready)
        {
            var geometry = Create("Geometry");
            var other = Create("Geometry");
            var mesh = Create("Mesh");
            Connect(geometry, mesh);
            Connect(other, mesh);
            SetState(geometry, GeneratedDataState.UpToDate);
            SetState(other, state);

            var connections = Helper.GetContainerInputConnectionSet(mesh);
            Assert.Equal(ready, Helper.CanGenerateIndividualObjectInTask(mesh));
            Assert.Equal(ready, Helper.AreAllUpstreamProviderComponentStatesUpToDateOrInterrupted(connections));
            Assert.Equal(ready, Helper.AreAllUpstreamProviderComponentDisplayStatesUpToDateOrInterrupted(connections));
            // Geometry is registered with no inputs, so its container has no
            // ContainerInputConnections object. The Get form throws, while the Try form returns
            // false and sets the out value to null.
            Assert.Equal("There are no ContainerInputConnections objects for this task.",
                Assert.Throws<InvalidOperationException>(() => Helper.GetContainerInputConnectionSet(geometry)).Message);
            Assert.False(Helper.TryGetContainerInputConnectionSet(geometry, out connections));
            Assert.Null(connections);
        }

        [Fact]
        public void UpstreamInterruptedTasksAreFoundThroughPredecessors()
        {
            var geometry = Create("Geometry");
            var mesh = Create("Mesh");
            var definition = Create("Physics Definition");
            Connect(geometry, mesh);
            Connect(mesh, definition);
            // Mesh is left in its initial state between the two interrupted tasks. Finding
            // geometry from definition shows that the search walks on through predecessors that
            // are not themselves interrupted.
            SetState(geometry, GeneratedDataState.PartiallyUpToDate);
            SetState(definition, GeneratedDataState.PartiallyUpToDate);

            Assert.Equal(Refs(geometry), Helper.GetUpstreamInterruptedTasks(ReferenceOf(definition)));
            Assert.Equal(Refs(geometry, definition), Helper.GetUpstreamInterruptedTasksIncludingGivenTask(ReferenceOf(definition)));
            Assert.True(Helper.HasUpstreamInterruptedTask(ReferenceOf(definition)));
            // Geometry has no predecessors, so nothing upstream of it can be interrupted.
            Assert.False(Helper.HasUpstreamInterruptedTask(ReferenceOf(geometry)));
        }

        [Fact]
        public void EnabledTaskIdentifiersLeaveOutGatedAndGroupOnlyTasks()
        {
            // Mesh is hidden behind the gate while it is off. Solution is group-only and never
            // listed.
            Metadata("Mesh").Feature = Feature;
            Metadata("Solution").ShouldBeCreatableOutsideOfTaskGroup = false;
            try
            {
                Assert.DoesNotContain("Mesh", Helper.GetEnabledTaskIdentifiers());
                Features.Current.SetFeatureState(Feature, true);
                // Once the gate is on, the list holds every registered type except Solution, in
                // registration order.
                Assert.Equal(new[] { "Geometry", "Mesh", "Physics Definition", "Results Evaluation", "Shape" }, Helper.GetEnabledTaskIdentifiers());
            }
            finally
            {
                Features.Current.SetFeatureState(Feature, false);
            }
        }

        [Fact]
        public void ExistingFiltersKeepOnlyTasksAndGroupsThatMayConnect()
        {
            var geometry = Create("Geometry");
            var mesh = Create("Mesh");
            var other = Create("Mesh");
            var group = PhysicsSolution(PhysicsType.Fluid);
            var structural = PhysicsSolution(PhysicsType.Structural);
            var thermal = PhysicsSolution(PhysicsType.Thermal);
            Connect(geometry, mesh);

            // From geometry, only the unconnected mesh is kept. Geometry itself and the mesh it
            // already feeds are dropped, and so is Solution, which does not consume Geo.
            Assert.Equal(Refs(other), Down(geometry, mesh, other, group.Last()));
            Assert.Equal(Refs(geometry), Up(other, geometry, group.Last()));
            Assert.Empty(Up(mesh, geometry));
            // A Solution is not offered its own group's Physics Definition as a consumer, even
            // though that type accepts Sol, and the same pair is refused in the upstream direction
            // below.
            Assert.Empty(Down(group.Last(), group.First()));
            Assert.Empty(Up(group.First(), group.Last()));
            // Geometry may now have only one Mesh consumer. It already has one, so the second mesh
            // is refused from both directions.
            Metadata("Geometry").AllowOnlyOneConsumerOfTheseTypes = new[] { "Mesh" };
            Assert.Empty(Down(geometry, other));
            Assert.Empty(Up(other, geometry));
            // Groups are candidates too, as group references. A fluid group's Solution may feed a
            // structural group, and the structural group's definition accepts the fluid group as a
            // provider. Structural and thermal groups are refused in both directions.
            Assert.Equal(Refs(structural), Down(group.Last(), structural));
            Assert.Equal(Refs(group), Up(structural.First(), group));
            Assert.Empty(Down(structural.Last(), thermal));
            Assert.Empty(Up(thermal.First(), structural));
        }

        /// <summary>
        /// With a Transfer calculation the group's Solution may feed Shape but not Results
        /// Evaluation; with Static it is the other way round.
        /// </summary>
        [Theory]
        [InlineData(CalculationType.Transfer, "Shape", "Results Evaluation")]
        [InlineData(CalculationType.Static, "Results Evaluation", "Shape")]
        public void CalculationTypeChoosesResultsEvaluationOrShape(CalculationType calculation, string allowed, string refused)
        {
            var group = PhysicsSolution(PhysicsType.Fluid, calculation);
            var kept = Create(allowed);
            var dropped = Create(refused);

            Assert.Equal(Refs(kept), Down(group.Last(), kept, dropped));
            Assert.Equal(Refs(group), Up(kept, group));
            Assert.Empty(Up(dropped, group));
            // The new-consumer filter takes type names rather than references and returns the
            // names it keeps.
            Assert.Equal(new[] { allowed }, Helper.FilterPossibleNewDownstreamConsumers(Refs(group.Last())[0], new[] { allowed, refused }));
        }

        [Fact]
        public void NewFiltersKeepOnlyTasksThatMayConnect()
        {
            var geometry = Create("Geometry");
            var mesh = Create("Mesh");
            var definition = Create("Physics Definition");
            var solution = Create("Solution");
            Connect(geometry, mesh);
            // Before any restriction, offering Geometry as a new consumer of the mesh it already
            // feeds is allowed. Naming each other as types that cannot be both predecessor and
            // successor then refuses it.
            Assert.True(Connectable(mesh, geometry));
            Metadata("Mesh").TaskIdentifiersWhichCannotBeBothAPredecessorAndASuccessor = new[] { "Geometry" };
            Metadata("Geometry").TaskIdentifiersWhichCannotBeBothAPredecessorAndASuccessor = new[] { "Mesh" };
            Assert.False(Connectable(mesh, geometry));

            // Mesh has no Physics Definition consumer yet, so this single-consumer rule alone
            // still allows the pair.
            Metadata("Mesh").AllowOnlyOneConsumerOfTheseTypes = new[] { "Physics Definition" };
            Assert.True(Connectable(mesh, definition));
            // Registering a group type that lists Mesh and declares a Mesh to Physics Definition
            // connection turns the same pair from allowed to refused.
            _study.RegisterGroup("Model", new[] { "Mesh" }, null, null).TaskConnections =
                new[] { new TaskConnection { UpstreamTaskIdentifier = "Mesh", DownstreamTaskIdentifier = "Physics Definition" } };
            Assert.False(Connectable(mesh, definition));

            Metadata("Physics Definition").ShouldBeCreatableOutsideOfTaskGroup = false;
            Metadata("Solution").ShouldBeCreatableOutsideOfTaskGroup = false;
            // Both types are now group-only, so the pair is refused by default and allowed only
            // when group-only types are not excluded.
            Assert.False(Connectable(definition, solution));
            Assert.True(Connectable(definition, solution, false));

            Group("Model", mesh);
            // Both ends are gated by the same feature, so the pair is refused until the gate is
            // turned on.
            Metadata("Geometry").Feature = Feature;
            Metadata("Mesh").Feature = Feature;
            try
            {
                Assert.False(Connectable(geometry, mesh));
                Features.Current.SetFeatureState(Feature, true);
                Assert.True(Connectable(geometry, mesh));
                // Gating Mesh's first input option behind a feature that is never enabled here
                // refuses the pair again, even with the task gate on.
                Metadata("Mesh").Inputs.First().First().Feature = "Off";
                Assert.False(Connectable(geometry, mesh));
            }
            finally
            {
                Features.Current.SetFeatureState(Feature, false);
            }
        }

        [Fact]
        public void AnchorObjectIsTheTasksAnchor()
        {
            var geometry = Create("Geometry");
            // A task container added to the project with no task or anchor in it, used to show the
            // Try form failing.
            var empty = new TaskDataContainer("x");
            _study.Project.AddContainer(empty, "x", "x");

            Assert.Same(AnchorOf(geometry), Helper.GetAnchorObject(geometry));
            Assert.True(Helper.TryGetAnchorObject(geometry, out var anchor));
            Assert.Equal("Geometry", anchor.TypeString);
            Assert.False(Helper.TryGetAnchorObject(empty, out anchor));
            Assert.Null(anchor);
        }

        private TaskDataContainer Create(string taskType)
        {
            return _study.CreateTask(taskType);
        }

        /// <summary>
        /// Reads the shared repository, so any change made through it holds for every later lookup
        /// in the same test.
        /// </summary>
        private static TaskMetadata Metadata(string taskType)
        {
            return TaskRepository.GetTaskMetadata(taskType);
        }

        /// <summary>
        /// Builds a connected Physics Definition and Solution pair, sets the definition anchor's
        /// calculation type, and adds one physics region of the given type. It then groups the two,
        /// so First is the definition and Last the solution. The cast holds because Register gives
        /// this type the anchor type "PhysicsDefinition".
        /// </summary>
        private TaskGroup PhysicsSolution(PhysicsType physics, CalculationType calculation = CalculationType.Static)
        {
            var definition = Create("Physics Definition");
            var solution = Create("Solution");
            Connect(definition, solution);
            var anchor = (PhysicsDefinition)AnchorOf(definition);
            anchor.CalculationType = calculation;
            anchor.AddChild(new PhysicsRegion { PhysicsType = physics });
            return Group("Physics Solution", definition, solution);
        }

        /// <summary>
        /// Data objects such as tasks and groups give their own reference, and task containers give
        /// their task's reference. Any other item fails the cast.
        /// </summary>
        private static DataReference[] Refs(params object[] items)
        {
            return items.Select(item => item is DataObject data ? data.GetDataReference() : ReferenceOf((TaskDataContainer)item)).ToArray();
        }

        /// <summary>
        /// The first argument is the task whose consumers are filtered, and the rest are the
        /// candidates.
        /// </summary>
        private static DataReference[] Down(object upstream, params object[] candidates)
        {
            return Helper.FilterPossibleExistingDownstreamConsumers(Refs(upstream)[0], Refs(candidates)).ToArray();
        }

        private static DataReference[] Up(object downstream, params object[] candidates)
        {
            return Helper.FilterPossibleExistingUpstreamProviders(Refs(downstream)[0], Refs(candidates)).ToArray();
        }

        /// <summary>
        /// Asks both filters, each with a decoy "Unknown" type that must never pass. Both
        /// directions must agree, and the result is whether the downstream type was kept.
        /// </summary>
        private static bool Connectable(TaskDataContainer upstream, TaskDataContainer downstream, bool excludeGroupOnly = true)
        {
            var consumers = Helper.FilterPossibleNewDownstreamConsumers(ReferenceOf(upstream), new[] { "Unknown", TaskOf(downstream).TaskType }, excludeGroupOnly);
            var providers = Helper.FilterPossibleNewUpstreamProviders(ReferenceOf(downstream), new[] { "Unknown", TaskOf(upstream).TaskType }, excludeGroupOnly);
            Assert.DoesNotContain("Unknown", consumers.Concat(providers));
            Assert.Equal(consumers.Any(), providers.Any());
            return consumers.Any();
        }
    }
}

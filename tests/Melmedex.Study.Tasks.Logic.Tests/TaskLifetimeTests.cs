/*
 * Tests for creating, deleting and duplicating tasks and for collecting the objects a task
 * outputs. Each test builds a fresh TestStudy, which opens a new project and empties the task
 * registries, then registers metadata and makes task components from schematic templates. Creation
 * is checked against the container, its data objects, the exposed-output callback, the anchor's
 * place under the simulation and its navigability. Deletion is checked against every place a task
 * is recorded. Duplication is checked for display-text numbering and which children are copied,
 * and output handling for de-duplication, removal and inputs that add nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Addins.Infrastructure.DataTransfer;
using Melmedex.Core.Commands;
using Melmedex.ProjectReporting;
using Melmedex.ProjectSchematic.Data;
using Melmedex.ReportUtility.Interop;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Gui;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Xunit;

namespace Melmedex.Study.Tasks.Logic.Tests
{
    public class TaskLifetimeTests
    {
        /// <summary>
        /// The first row sets a short name, which becomes the display text and leaves the anchor
        /// not navigable. The second leaves it null, so the display text falls back to
        /// "Structural", the long name that Register copies from the identifier, and the anchor is
        /// navigable.
        /// </summary>
        [Theory]
        [InlineData("Str", "Structural", "Str", false)]
        [InlineData(null, "Mesh", "Structural", true)]
        public void CreatesTaskComponentFromTemplate(string shortName, string propertyType, string displayText, bool navigable)
        {
            var study = new TestStudy();
            var metadata = study.Register("Structural", "Mesh", "Geometry");
            metadata.ShortDisplayName = shortName;
            metadata.PropertyTypes = new[] { propertyType };
            // Captures the argument of the exposed-output callback, so the test can show that the
            // callback receives the new container itself.
            object exposed = null;
            metadata.CreateExposedOutputObjectsMethod = container => exposed = container;

            var container = study.CreateTask("Structural");

            var task = TestStudy.TaskOf(container);
            var anchor = TestStudy.AnchorOf(container);
            Assert.Equal(TaskContainerHelper.GenerateTaskContainerType("Structural"), container.Type);
            // "Mesh" is the Output registered for this task type, so exactly one output data
            // object of that type must exist in the container.
            Assert.Single(container.GetDataObjectsByType("Mesh"));
            Assert.Single(container.GetDataObjectsByType<ContainerInputConnections>());
            Assert.Same(container, exposed);
            Assert.Same(Simulation, anchor.GetParentForCurrentPath());
            Assert.Equal(("Structural", "Structural", displayText), (anchor.TypeString, task.TaskType, task.DisplayText));
            Assert.Equal(metadata.PropertyTypes, task.PropertyTypes);
            Assert.Equal(navigable, UserObjectNavigationManager.GetNavigationManager().IsNavigable(anchor));
        }

        [Fact]
        public void TemplateWithoutNameThrows()
        {
            // Constructed only for its side effects: a new current project and empty task
            // registries.
            new TestStudy();
            // The template has an empty name, so the helper cannot find a task type for it. The
            // message embeds the template's string form.
            var template = SchematicContainer.Current.AddComponentTemplate("");

            var exception = Assert.Throws<InvalidOperationException>(() =>
                TaskComponentCreationHelper.CreateContainerAndTaskForComponent(CurrentContext.AsFullContext, "Nameless", template));

            Assert.Equal($"Unable to obtain component template name for component template {template}", exception.Message);
        }

        [Fact]
        public void DeleteTaskUndoesCreateTask()
        {
            var container = StructuralTask();
            Task deleted = null;
            // Replaces the delete callback on the metadata that StructuralTask registered, to
            // capture the task it is given.
            TaskRepository.GetTaskMetadata("Structural").DeleteExposedOutputObjectsMethod = task => deleted = task;
            var task = TestStudy.TaskOf(container);
            // The reference is taken before deletion so the group can still be asked about the
            // task afterwards.
            var reference = task.GetDataReference();
            var anchor = TestStudy.AnchorOf(container);
            var group = TestStudy.Group("Group", container);
            var reports = ReportCacheClient.Instance;
            reports.ClearCache();
            // The cached report is keyed by "DP1" and the container name, and deleting the task
            // must leave that key with no report.
            reports.SetReportForTask("DP1", container.Name, new[] { new ReportText("1") });
            // This precondition shows that the anchor resolves to the task, so the null result
            // after deletion comes from DeleteTask.
            Assert.Same(task, UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(anchor));

            TaskLifetimeManagement.DeleteTask(task);

            Assert.Same(task, deleted);
            Assert.False(group.HasTask(reference));
            Assert.Empty(reports.GetReportForTask("DP1", container.Name));
            Assert.Null(UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(anchor));
            Assert.Empty(container.GetDataObjectsByType<Task>());
        }

        [Fact]
        public void DuplicateTaskCopiesTaskAndNumbersDisplayText()
        {
            var study = new TestStudy();
            study.Register("Geometry", "Geometry");
            var metadata = study.Register("Structural", null, "Geometry");
            metadata.PropertyTypes = new[] { "Structural" };
            // Mesh children are excluded from the recursive copy, so of the Body and Mesh entities
            // created below only Body reaches the copy.
            metadata.ContainerTypesToNotDuplicateRecursively = new[] { "Mesh" };
            var structural = study.CreateTask("Structural");
            // The connection gives the source a predecessor, which the copy must carry over
            // unchanged.
            TestStudy.Connect(study.CreateTask("Geometry"), structural);
            var source = TestStudy.TaskOf(structural);
            var anchor = TestStudy.AnchorOf(structural);
            CreationFactory.CreateEntity("Body", anchor);
            CreationFactory.CreateEntity("Mesh", anchor);
            var target = NewContainer(metadata);

            var copy = TaskLifetimeManagement.DuplicateTask(metadata, source, target);
            // A second copy of the same source is numbered 3 rather than 2 again, so numbering
            // continues past copies that already exist.
            var again = TaskLifetimeManagement.DuplicateTask(metadata, source, NewContainer(metadata));

            var copiedAnchor = copy.Anchor.Bind<UserObject>();
            Assert.Same(target, copy.Container);
            Assert.Equal(("Structural", "Structural 2", "Structural 3"), (copy.TaskType, copy.DisplayText, again.DisplayText));
            Assert.Equal(source.PropertyTypes, copy.PropertyTypes);
            Assert.Equal(source.Predecessors, copy.Predecessors);
            // The copied anchor is placed under the same parent as the source anchor, not under
            // the new container.
            Assert.Same(anchor.GetParentForCurrentPath(), copiedAnchor.GetParentForCurrentPath());
            Assert.Equal(new[] { "Body" }, copiedAnchor.GetChildObjects<UserObject>(GetObjectsFlags.Children).Select(child => child.TypeString));
        }

        [Fact]
        public void DuplicateTaskIsNullWhenAnchorHasNoParent()
        {
            var metadata = new TestStudy().Register("Structural");
            // The source task is made directly from a reference to the simulation object rather
            // than from a template. Duplicating it is expected to return null instead of a copy.
            var source = TaskLifetimeManagement.CreateTask(NewContainer(metadata), Simulation.GetDataReference(), null, "Structural");

            Assert.Null(TaskLifetimeManagement.DuplicateTask(metadata, source, NewContainer(metadata)));
        }

        [Fact]
        public void AddsEachObjectOnceAndRemovesObjects()
        {
            var container = StructuralTask();
            var anchor = TestStudy.AnchorOf(container);
            var objects = new[] { "A", "B", "C" }.Select(type => CreationFactory.CreateEntity(type, anchor)).ToList();

            // objects[0] is passed twice and the call goes through the anchor. The second call
            // goes through the task and repeats objects[1]. Both reach one TaskOutput, which ends
            // with A, B, C in order and each only once.
            TaskOutputManagement.AddObjectsToOutputOfTask(anchor, new[] { objects[0], objects[1], objects[0] });
            TaskOutputManagement.AddObjectsToOutputOfTask(TestStudy.TaskOf(container), new[] { objects[1], objects[2] });
            var output = Assert.Single(container.GetDataObjectsByType<TaskOutput>());
            Assert.Equal(objects, output.AllOutputObjects);

            // Removal takes only the objects and finds the output that holds them itself. Removing
            // A and C leaves only B.
            TaskOutputManagement.RemoveObjectReferencesFromOutputOfTask(new List<UserObject> { objects[0], objects[2] });
            Assert.Equal(new[] { objects[1] }, output.AllOutputObjects);
            Assert.Same(output, TaskOutputManagement.GetOrCreateTaskOutput(TestStudy.TaskOf(container)));
        }

        [Fact]
        public void AddsNothingWithoutObjectsOrTask()
        {
            var container = StructuralTask();
            var task = TestStudy.TaskOf(container);
            // Body is created under the simulation, outside any task, so adding it as its own
            // output finds no task.
            var outside = CreationFactory.CreateEntity("Body", Simulation);

            // A null list and an empty array also add nothing, and no TaskOutput is created in any
            // of the three cases.
            TaskOutputManagement.AddObjectsToOutputOfTask(task, null);
            TaskOutputManagement.AddObjectsToOutputOfTask(task, new UserObject[0]);
            TaskOutputManagement.AddObjectsToOutputOfTask(outside, new[] { outside });

            Assert.Empty(container.GetDataObjectsByType<TaskOutput>());
        }

        /// <summary>
        /// The root simulation object of the data container. New anchors are expected directly
        /// under it.
        /// </summary>
        private static UserObject Simulation => DataContainerHelper.GetASimDataContainer().Database.Simulation;

        /// <summary>
        /// Registers Structural with no output and no inputs, then makes one component from its
        /// template.
        /// </summary>
        private static TaskDataContainer StructuralTask()
        {
            var study = new TestStudy();
            study.Register("Structural");
            return study.CreateTask("Structural");
        }

        /// <summary>
        /// Makes and initializes a task container without a schematic component. The duplication
        /// tests use it as a target.
        /// </summary>
        private static TaskDataContainer NewContainer(TaskMetadata metadata)
        {
            return TaskComponentCreationHelper.CreateAndInitializeTaskContainer(CurrentContext.AsFullContext, "Structural", metadata);
        }
    }
}

/*
 * Sets up a fresh project for each test and registers task and group metadata in the shared
 * repositories, adding one schematic template per task type. Tasks are made through the
 * schematic's CreateComponent with the real creation helper, and Connect records both an input
 * connection and a predecessor link. Static accessors lead from a task container to its task, the
 * task's reference and its anchor. Test parallelization is turned off for the assembly because the
 * current project, repositories, features and message store are shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Addins.Infrastructure.DataTransfer;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.ProjectSchematic.Data;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.Logic;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Study.Tasks.Logic.Tests
{
    /// <summary>
    /// Plays the host: a new current project, registered metadata, task components made from templates.
    /// </summary>
    internal sealed class TestStudy
    {
        public TestStudy()
        {
            // Each study gets its own folder under the temp path. The "N" format gives 32 hex
            // digits with no hyphens.
            Project = CurrentContext.OpenNewProject(Path.Combine(Path.GetTempPath(), "melmedex-tests", Guid.NewGuid().ToString("N")));
            // Emptied so metadata registered by an earlier test cannot affect this one.
            TaskRepository.Instance.Items.Clear();
            TaskGroupRepository.Instance.Items.Clear();
        }

        public Project Project { get; }

        /// <summary>Registers task metadata whose update marks the anchor up to date, and its template.</summary>
        public TaskMetadata Register(string identifier, string output = null, params string[] inputTypes)
        {
            // The anchor type is the identifier without spaces, so "Results Evaluation" becomes
            // "ResultsEvaluation". Each input type becomes its own one-option input, and the
            // output method adds the anchor as the task's only output object.
            var metadata = new TaskMetadata
            {
                TaskMetadataIdentifier = identifier,
                LongDisplayName = identifier,
                AnchorObjectType = identifier == "Physics Definition" ? "PhysicsDefinition" : identifier.Replace(" ", string.Empty),
                Output = output,
                Inputs = inputTypes.Select(type => new[] { new TaskRequiredInput { RequiredInput = new RequiredInputDescriptor { Type = type } } }).ToList(),
                UpdateMethod = (scope, invocations, commands, onProgress) =>
                    scope.GetAnchorObject().GeneratedDataInfo.GeneratedDataState = GeneratedDataState.UpToDate,
                AddOutputObjectsMethods = new List<Action<TaskOutput, UserObject>> { (taskOutput, anchor) => taskOutput.AddOutputObject(anchor) }
            };
            TaskRepository.Instance.Items.Add(metadata);
            // The template takes the same name as the metadata, which CreateTask uses to find it.
            SchematicContainer.Current.AddComponentTemplate(identifier);
            return metadata;
        }

        /// <summary>Registers a task group type.</summary>
        public TaskGroupMetadata RegisterGroup(string identifier, string[] taskIdentifiers, string[] inputTaskIdentifiers, string[] outputTaskIdentifiers)
        {
            var metadata = new TaskGroupMetadata
            {
                TaskGroupIdentifier = identifier,
                LongDisplayName = identifier,
                TaskIdentifiers = taskIdentifiers,
                InputTaskIdentifiers = inputTaskIdentifiers,
                OutputTaskIdentifiers = outputTaskIdentifiers
            };
            TaskGroupRepository.Instance.Items.Add(metadata);
            return metadata;
        }

        /// <summary>Makes a task component from the template of the task type.</summary>
        public TaskDataContainer CreateTask(string identifier)
        {
            // First throws if no template has this name, so the type must be registered before a
            // task of it is created.
            var template = SchematicContainer.Current.GetComponentTemplates().First(reference => reference.Name == identifier);
            SchematicContainer.Current.CreateComponent(template, identifier, TaskComponentCreationHelper.CreateContainerAndTaskForComponent);
            // Relies on the component's new container being the last task container in the
            // project.
            return Project.Containers.OfType<TaskDataContainer>().Last();
        }

        /// <summary>Connects the upstream task's output to the downstream task, as the host does.</summary>
        public static void Connect(TaskDataContainer upstream, TaskDataContainer downstream)
        {
            // The upstream type must have an Output, and its container must hold an object of that
            // type, or First throws. The downstream container must have ContainerInputConnections,
            // meaning its type has inputs.
            var output = TaskRepository.GetTaskMetadata(upstream).Output;
            var provider = upstream.GetDataObjectsByType(output).First().GetDataReference();
            downstream.GetDataObjectsByType<ContainerInputConnections>().First()
                .Add(new ContainerInputConnection(output, upstream.ContainerReference, provider, Guid.NewGuid()));
            // The predecessor link is what the helper's upstream searches and the
            // duplicated-predecessor check use.
            TaskOf(downstream).AddPredecessor(ReferenceOf(upstream));
        }

        /// <summary>Puts the tasks of the containers in a new group of the type.</summary>
        public static TaskGroup Group(string taskGroupType, params TaskDataContainer[] members)
        {
            var taskGroup = new TaskGroup(taskGroupType);
            // The group is stored in the simulation data container before any task is added to it.
            DataContainerHelper.GetASimDataContainer().AddDataObject(taskGroup);
            foreach (var member in members)
            {
                taskGroup.Add(TaskOf(member));
            }

            return taskGroup;
        }

        public static Task TaskOf(TaskDataContainer container)
        {
            return TaskContainerHelper.GetTaskForContainer(container);
        }

        public static DataReference ReferenceOf(TaskDataContainer container)
        {
            return TaskOf(container).GetDataReference();
        }

        public static UserObject AnchorOf(TaskDataContainer container)
        {
            // Binds the task's anchor reference to the live object.
            return TaskOf(container).Anchor.Bind<UserObject>();
        }

        /// <summary>Sets the generated data state of the container's anchor.</summary>
        public static void SetState(TaskDataContainer container, GeneratedDataState state)
        {
            AnchorOf(container).GeneratedDataInfo.GeneratedDataState = state;
        }
    }
}

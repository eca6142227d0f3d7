/*
 * Builds a three-task study in a fresh project and chains geometry into physics into results, with
 * physics and results placed in one task group. It then prints the consumers allowed below the
 * geometry, updates each task and prints its component state, and writes the task-level report.
 * Register must run before CreateComponent, because CreateComponent looks up the schematic
 * template that Register adds by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Addins.Infrastructure.DataTransfer;
using Melmedex.Core.Commands;
using Melmedex.ProjectSchematic.Data;
using Melmedex.ReportUtility.Interop;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.IoC.AimDependencyResolver;
using Melmedex.Study.Tasks;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.Logic;
using Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;

// The host's part: a new project, the task metadata, three task components, their connections.
var reportPath = Path.GetFullPath(args.Length > 0 ? args[0] : "task-level-report.xml");
CurrentContext.OpenNewProject(Path.Combine(Path.GetTempPath(), "melmedex-example"));

// Geometry takes no input, and its output type "Geometry" is the input type that physics requires.
var geometry = CreateComponent(Register("Geometry Modeling", "Geometry", "Geometry", null));
var physics = CreateComponent(Register("Physics Definition", "PhysicsDefinition", "Physics", "Geometry"));
// Results has no output type, so nothing can be connected below it.
var results = CreateComponent(Register("Results Evaluation", "ResultsEvaluation", null, "Physics"));
// With expected durations 3 and 1, TaskUpdatePercentageDictionary gives this group 75 and 25.
TaskGroupRepository.Instance.Items.Add(new TaskGroupMetadata
{
    TaskGroupIdentifier = "Physics Solution",
    LongDisplayName = "Physics Solution",
    TaskIdentifiers = new[] { "Physics Definition", "Results Evaluation" },
    InputTaskIdentifiers = new[] { "Physics Definition" },
    OutputTaskIdentifiers = new[] { "Results Evaluation" },
    ExpectedTaskDurations = new Dictionary<string, double> { ["Physics Definition"] = 3, ["Results Evaluation"] = 1 }
});
// The group is added to a data container so that TaskGroupQueryLogic, which scans the project's
// containers, can find it.
var physicsSolution = new TaskGroup("Physics Solution");
DataContainerHelper.GetASimDataContainer().AddDataObject(physicsSolution);
physicsSolution.Add(TaskContainerHelper.GetTaskForContainer(physics));
physicsSolution.Add(TaskContainerHelper.GetTaskForContainer(results));
// Upstream first: Connect reads the upstream container's output provider.
Connect(geometry, physics);
Connect(physics, results);

// Filter the geometry's consumers, update each task and write the task-level report.
var geometryTask = TaskContainerHelper.GetTaskForContainer(geometry).GetDataReference();
// Prints the result of filtering the enabled task identifiers as possible new consumers of the
// geometry task.
Console.WriteLine("Downstream consumers allowed for the geometry: " + string.Join(", ",
    TaskProjectSchematicHelper.FilterPossibleNewDownstreamConsumers(geometryTask, TaskProjectSchematicHelper.GetEnabledTaskIdentifiers())));
// Tasks are updated in upstream-first order.
foreach (var container in new[] { geometry, physics, results })
{
    TaskProjectSchematicHelper.CallUpdateForTask(container, TaskRepository.GetTaskMetadata(container), null, null);
    Console.WriteLine($"{TaskContainerHelper.GetTaskForContainer(container).DisplayText}: {TaskProjectSchematicHelper.GetComponentStateForTask(container).State}");
}

var reportGenerator = Resolver.Resolve<ReportGenerator>();
reportGenerator.WriteTaskLevelReport(reportPath, reportGenerator.GetTaskLevelReport());
Console.WriteLine("Task-level report written to " + reportPath);

// Task metadata whose update marks the anchor up to date and hands it on, and whose report counts its inputs.
static TaskMetadata Register(string identifier, string anchorType, string output, string inputType)
{
    // Counts are keyed by anchor, so one closure serves every component created from this
    // metadata.
    var inputCounts = new Dictionary<UserObject, int>();
    var metadata = new TaskMetadata
    {
        TaskMetadataIdentifier = identifier,
        LongDisplayName = identifier,
        AnchorObjectType = anchorType,
        Output = output,
        Inputs = inputType == null
            ? new List<IEnumerable<TaskRequiredInput>>()
            : new[] { new[] { new TaskRequiredInput { RequiredInput = new RequiredInputDescriptor { Type = inputType } } } },
        UpdateMethod = (scope, invocations, commands, onProgress) =>
        {
            // Records the input count that the reporting method prints; an anchor that was never
            // updated reports 0.
            inputCounts[scope.GetAnchorObject()] = scope.InputObjects.Count();
            scope.GetAnchorObject().GeneratedDataInfo.GeneratedDataState = GeneratedDataState.UpToDate;
        },
        AddOutputObjectsMethods = new Action<TaskOutput, UserObject>[] { (taskOutput, anchor) => taskOutput.AddOutputObject(anchor) },
        ReportingMethods = new Func<UserObject, IEnumerable<ReportItem>>[]
        {
            anchor => new[] { new ReportText($"Updated from {inputCounts.GetValueOrDefault(anchor)} upstream object(s).") }
        }
    };
    TaskRepository.Instance.Items.Add(metadata);
    SchematicContainer.Current.AddComponentTemplate(identifier);
    return metadata;
}

static TaskDataContainer CreateComponent(TaskMetadata metadata)
{
    // Finds the template by the name Register gave it; First throws if Register was not called.
    var template = SchematicContainer.Current.GetComponentTemplates().First(reference => reference.Name == metadata.TaskMetadataIdentifier);
    SchematicContainer.Current.CreateComponent(template, metadata.LongDisplayName, TaskComponentCreationHelper.CreateContainerAndTaskForComponent);
    // Takes the project's last task container as the one just created.
    return CurrentContext.AsQueryContext.Project.Containers.OfType<TaskDataContainer>().Last();
}

static void Connect(TaskDataContainer upstream, TaskDataContainer downstream)
{
    var output = TaskRepository.GetTaskMetadata(upstream).Output;
    // Finds the provider by the output type name; First throws when the upstream task has no
    // output.
    var provider = upstream.GetDataObjectsByType(output).First().GetDataReference();
    // The downstream container must hold ContainerInputConnections, which
    // AddDataTransferManagementObjectsToContainer adds only when the metadata lists inputs.
    downstream.GetDataObjectsByType<ContainerInputConnections>().First()
        .Add(new ContainerInputConnection(output, upstream.ContainerReference, provider, Guid.NewGuid()));
    // The predecessor link is what the graph queries follow; after both calls, results is the
    // project's only task without a successor.
    TaskContainerHelper.GetTaskForContainer(downstream).AddPredecessor(TaskContainerHelper.GetTaskForContainer(upstream).GetDataReference());
}

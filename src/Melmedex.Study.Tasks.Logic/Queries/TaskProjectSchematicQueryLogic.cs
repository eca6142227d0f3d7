using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.ProjectSchematic;
using Melmedex.ProjectSchematic.Data;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.Adapters;

namespace Melmedex.Study.Tasks.Logic.Queries
{
    /// <summary>
    /// Answers questions about tasks in terms of the project schematic.
    /// </summary>
    public class TaskProjectSchematicQueryLogic
    {
        private readonly ProjectSchematicQueryAdapter _projectSchematic = new ProjectSchematicQueryAdapter();

        /// <summary>The component of the task.</summary>
        public static DataReference GetComponentReferenceForTask(Task task)
        {
            return new TaskProjectSchematicQueryLogic().GetComponentForTask(task.GetDataReference());
        }

        /// <summary>The component of the referenced task.</summary>
        public DataReference GetComponentForTask(DataReference task)
        {
            return _projectSchematic.GetComponentsForContainer(task.Bind<Task>().Container.ContainerReference).First();
        }

        /// <summary>
        /// The tasks upstream of the referenced one, through the predecessors, whose state (or shown state)
        /// is partially up to date.
        /// </summary>
        public IEnumerable<DataReference> GetUpstreamInterruptedTasks(DataReference task, bool displayStateMatters)
        {
            var interruptedTasks = new List<DataReference>();
            foreach (var predecessor in task.Bind<Task>().Predecessors)
            {
                var component = GetComponentForTask(predecessor);
                var state = displayStateMatters
                    ? _projectSchematic.GetComponentDisplayState(component)
                    : _projectSchematic.GetComponentState(component);
                if (state.State == State.PartiallyUpToDate)
                {
                    interruptedTasks.Add(predecessor);
                }

                interruptedTasks.AddRange(GetUpstreamInterruptedTasks(predecessor, displayStateMatters));
            }

            return interruptedTasks.Distinct().ToList();
        }

        /// <summary>
        /// The component templates whose task's output is an input type of the component's task.
        /// </summary>
        public IEnumerable<DataReference> GetProviderCandidatesForComponentInSystem(DataReference component)
        {
            var consumerContainer = component.Bind<ComponentEntity>().DataContainer;
            var inputTypes = TaskRepository.GetTaskMetadata(TaskContainerHelper.GetTaskForContainer(consumerContainer)).Inputs
                .SelectMany(inputs => inputs)
                .Select(input => input.RequiredInput.Type)
                .ToList();
            return SchematicContainer.Current.GetComponentTemplates()
                .Where(template =>
                {
                    var output = TaskRepository.GetTaskMetadata(template.BaseName)?.Output;
                    return !string.IsNullOrEmpty(output) && inputTypes.Contains(output);
                })
                .ToList();
        }
    }
}

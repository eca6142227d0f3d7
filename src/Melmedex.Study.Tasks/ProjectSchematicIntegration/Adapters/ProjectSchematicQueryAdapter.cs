using System.Collections.Generic;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.ProjectSchematic.Data;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.Study.Tasks.Logic;
using Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration;

namespace Melmedex.Study.Tasks.ProjectSchematicIntegration.Adapters
{
    /// <summary>
    /// Queries of the project schematic.
    /// </summary>
    public class ProjectSchematicQueryAdapter
    {
        /// <summary>The components over the container.</summary>
        public IEnumerable<DataReference> GetComponentsForContainer(DataContainerReference container)
        {
            return SchematicContainer.Current.GetComponentsForContainer(container);
        }

        /// <summary>
        /// The component's state: a task component's comes from its task, another's is the one kept.
        /// </summary>
        public ComponentState GetComponentState(DataReference component)
        {
            var componentEntity = component.Bind<ComponentEntity>();
            var container = CurrentContext.AsQueryContext.Project.GetContainer(componentEntity.DataContainer);
            return TaskComponentCreationHelper.IsTaskContainerType(container.Type)
                ? TaskProjectSchematicHelper.GetComponentStateForTask(container)
                : new ComponentState(componentEntity.State);
        }

        /// <summary>The state the component shows.</summary>
        public ComponentState GetComponentDisplayState(DataReference component)
        {
            return GetComponentState(component);
        }
    }
}

// Stand-in for the Melmedex project schematic: component templates, components and their states.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Study.Core.ExtensionMethods;

namespace Melmedex.ProjectSchematic
{
    /// <summary>
    /// The state of a schematic component.
    /// </summary>
    public enum State
    {
        AttentionRequired,
        UpdateRequired,
        PartiallyUpToDate,
        Interrupted = PartiallyUpToDate,
        UpToDate
    }
}

namespace Melmedex.ProjectSchematic.Queries
{
    /// <summary>
    /// The state of a schematic component, as queried.
    /// </summary>
    public struct ComponentState
    {
        /// <summary>The state of an up-to-date component.</summary>
        public static readonly State ActiveUpToDate = State.UpToDate;

        /// <summary>
        /// Wraps the given state.
        /// </summary>
        public ComponentState(State state)
        {
            State = state;
        }

        /// <summary>The state.</summary>
        public State State { get; }
    }
}

namespace Melmedex.ProjectSchematic.Data
{
    /// <summary>
    /// A template from which schematic components are made.
    /// </summary>
    public class ComponentTemplateEntity : DataObject
    {
        /// <summary>
        /// Creates the template of the given name.
        /// </summary>
        public ComponentTemplateEntity(string name)
            : base(null, name)
        {
        }
    }

    /// <summary>
    /// A schematic component: its template and the container that holds its data.
    /// </summary>
    public class ComponentEntity : DataObject
    {
        /// <summary>
        /// Creates a component of the template over the container.
        /// </summary>
        public ComponentEntity(string componentName, DataReference template, DataContainerReference dataContainer)
        {
            DisplayText = componentName;
            Template = template;
            DataContainer = dataContainer;
        }

        /// <summary>The template, null for a component that has none.</summary>
        public DataReference Template { get; }

        /// <summary>The container that holds the component's data.</summary>
        public DataContainerReference DataContainer { get; }

        /// <summary>The state kept for a component that no add-in answers for.</summary>
        public State State { get; set; } = State.UpToDate;
    }

    /// <summary>
    /// The project schematic of the current project.
    /// </summary>
    public class SchematicContainer : DataObjectContainer
    {
        private SchematicContainer()
            : base("ProjectSchematic")
        {
        }

        /// <summary>The schematic of the current project, made on first use.</summary>
        public static SchematicContainer Current
        {
            get
            {
                var project = CurrentContext.AsQueryContext.Project;
                var schematic = project.Containers.OfType<SchematicContainer>().FirstOrDefault();
                if (schematic == null)
                {
                    schematic = new SchematicContainer();
                    project.AddContainer(schematic, "Project Schematic", "ProjectSchematic");
                }

                return schematic;
            }
        }

        /// <summary>
        /// Adds a component template of the given name.
        /// </summary>
        public DataReference AddComponentTemplate(string name)
        {
            var template = new ComponentTemplateEntity(name);
            AddDataObject(template);
            return template.GetDataReference();
        }

        /// <summary>
        /// Makes a component from the template: the add-in's method makes its container.
        /// </summary>
        public DataReference CreateComponent(
            DataReference template,
            string componentName,
            Func<IFullContext, string, DataReference, DataObjectContainer> createContainer)
        {
            var container = createContainer(CurrentContext.AsFullContext, componentName, template);
            return AddComponent(componentName, template, container.ContainerReference);
        }

        /// <summary>
        /// Adds a component over the given container.
        /// </summary>
        public DataReference AddComponent(string componentName, DataReference template, DataContainerReference dataContainer)
        {
            var component = new ComponentEntity(componentName, template, dataContainer);
            AddDataObject(component);
            return component.GetDataReference();
        }

        /// <summary>
        /// The components over the given container.
        /// </summary>
        public IEnumerable<DataReference> GetComponentsForContainer(DataContainerReference dataContainer)
        {
            return GetDataObjectsByType<ComponentEntity>()
                .Where(component => Equals(component.DataContainer, dataContainer))
                .Select(component => component.GetDataReference())
                .ToList();
        }

        /// <summary>
        /// The component templates.
        /// </summary>
        public IEnumerable<DataReference> GetComponentTemplates()
        {
            return GetDataObjectsByType<ComponentTemplateEntity>().Select(template => template.GetDataReference()).ToList();
        }
    }
}

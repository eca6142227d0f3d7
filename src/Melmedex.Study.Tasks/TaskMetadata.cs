using System;
using System.Collections.Generic;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.ReportUtility.Interop;
using Melmedex.Study.Core.Commands;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Input;

namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// What a task type is and does; the host registers one per task type.
    /// </summary>
    public class TaskMetadata
    {
        /// <summary>The task type's identifier.</summary>
        public string TaskMetadataIdentifier { get; set; }

        /// <summary>The short display name, if any.</summary>
        public string ShortDisplayName { get; set; }

        /// <summary>The long display name.</summary>
        public string LongDisplayName { get; set; }

        /// <summary>The type of the task's anchor object.</summary>
        public string AnchorObjectType { get; set; }

        /// <summary>The property types of the task.</summary>
        public IEnumerable<string> PropertyTypes { get; set; } = new List<string>();

        /// <summary>The type of the data the task hands downstream, if any.</summary>
        public string Output { get; set; }

        /// <summary>The feature that gates the task, if any.</summary>
        public string Feature { get; set; }

        /// <summary>Whether the task may be made outside of a task group.</summary>
        public bool ShouldBeCreatableOutsideOfTaskGroup { get; set; } = true;

        /// <summary>The object types that duplicating the anchor leaves out.</summary>
        public IEnumerable<string> ContainerTypesToNotDuplicateRecursively { get; set; } = new List<string>();

        /// <summary>The alternative sets of inputs the task takes.</summary>
        public IEnumerable<IEnumerable<TaskRequiredInput>> Inputs { get; set; } = new List<IEnumerable<TaskRequiredInput>>();

        /// <summary>Task types that may not be both upstream and downstream of the task.</summary>
        public IEnumerable<string> TaskIdentifiersWhichCannotBeBothAPredecessorAndASuccessor { get; set; } = new List<string>();

        /// <summary>Task types of which the task feeds only one.</summary>
        public IEnumerable<string> AllowOnlyOneConsumerOfTheseTypes { get; set; } = new List<string>();

        /// <summary>The methods that make the report items of an anchor.</summary>
        public IEnumerable<Func<UserObject, IEnumerable<ReportItem>>> ReportingMethods { get; set; } =
            new List<Func<UserObject, IEnumerable<ReportItem>>>();

        /// <summary>Removes the outputs that the task exposed, when it is deleted.</summary>
        public Action<Task> DeleteExposedOutputObjectsMethod { get; set; }

        /// <summary>Exposes the task's outputs in its new container.</summary>
        public Action<DataObjectContainer> CreateExposedOutputObjectsMethod { get; set; }

        /// <summary>Whether the refresh method runs under the anchor container's lock.</summary>
        public bool RefreshMethodRequiresWriteLockBeforeCalling { get; set; }

        /// <summary>Refreshes the task from a scope of inputs.</summary>
        public Action<TaskScope> RefreshMethod { get; set; }

        /// <summary>Whether the clean method runs under the anchor container's lock.</summary>
        public bool CleanMethodRequiresWriteLockBeforeCalling { get; set; }

        /// <summary>Cleans the task's generated data.</summary>
        public Action<TaskScope> CleanMethod { get; set; }

        /// <summary>Whether the update method runs under the anchor container's lock.</summary>
        public bool UpdateMethodRequiresWriteLockBeforeCalling { get; set; }

        /// <summary>Updates the task from a scope of inputs.</summary>
        public Action<TaskScope, List<Action>, IDynamicCommandContainer, Action<ProgressEventArgs>> UpdateMethod { get; set; }

        /// <summary>The methods that put the task's outputs into its TaskOutput after an update.</summary>
        public IEnumerable<Action<TaskOutput, UserObject>> AddOutputObjectsMethods { get; set; } =
            new List<Action<TaskOutput, UserObject>>();
    }
}

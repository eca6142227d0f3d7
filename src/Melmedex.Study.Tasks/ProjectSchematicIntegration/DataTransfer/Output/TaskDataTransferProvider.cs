using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.Data;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Tasks.Logic.Queries;

namespace Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Output
{
    /// <summary>
    /// Hands a task's output to the tasks downstream; its type name is the task's Output.
    /// </summary>
    public class TaskDataTransferProvider : DataObject
    {
        /// <summary>
        /// Creates the provider of the given output type.
        /// </summary>
        public TaskDataTransferProvider(string outputType)
            : base(outputType)
        {
        }

        /// <summary>The task output handed downstream, set after a successful update.</summary>
        public DataReference TransferDataObject { get; set; }

        /// <summary>
        /// Puts the reference to the task output, while it exists, into the "Data" argument.
        /// </summary>
        public void RetrieveData(ArgumentDictionary arguments)
        {
            var transferDataObjectExists = TransferDataObject != null && TransferDataObject.TryBind<TaskOutput>(out _);
            ((Output<DataReference>)arguments["Data"]).Set(transferDataObjectExists ? TransferDataObject : null);
        }

        /// <summary>
        /// Whether the task allows one consumer of the type and one is already connected.
        /// </summary>
        public bool AreAllOutputsTaken(string downstreamTaskIdentifier)
        {
            var task = TaskContainerHelper.GetTaskForContainer(Container);
            return TaskRepository.GetTaskMetadata(task).AllowOnlyOneConsumerOfTheseTypes.Contains(downstreamTaskIdentifier) &&
                   TaskGraphManagementQueryLogic.GetSuccessors(CurrentContext.AsQueryContext, task.GetDataReference())
                       .Any(successor => successor.Bind<Task>().TaskType == downstreamTaskIdentifier);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel.DataObjects;

namespace Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Input
{
    /// <summary>
    /// Keeps what a task container's connections lost.
    /// </summary>
    public class TaskContainerConnections : DataObject
    {
        private readonly List<UpstreamOutputInformation> _removedUpstreamOutputInformation = new List<UpstreamOutputInformation>();

        /// <summary>The upstream outputs removed since the last refresh.</summary>
        public IEnumerable<UpstreamOutputInformation> RemovedUpstreamOutputInformation => _removedUpstreamOutputInformation.ToList();

        /// <summary>Notes an upstream output that was removed.</summary>
        public void AddRemovedUpstreamOutputInformation(UpstreamOutputInformation removed)
        {
            _removedUpstreamOutputInformation.Add(removed);
        }

        /// <summary>Forgets the removed upstream outputs.</summary>
        public void ClearRemovedUpstreamNonTaskUpstreamOutputInformation()
        {
            _removedUpstreamOutputInformation.Clear();
        }
    }
}

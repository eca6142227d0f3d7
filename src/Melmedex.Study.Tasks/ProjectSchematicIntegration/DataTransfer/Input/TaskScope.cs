using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Input
{
    /// <summary>
    /// What a task's refresh, clean or update method works on: its anchor and its inputs.
    /// </summary>
    public class TaskScope
    {
        private readonly UserObject _anchorObject;
        private readonly List<UserObject> _inputObjects = new List<UserObject>();
        private readonly List<(DataReference Output, Guid ProviderIdentifier)> _nonTaskUpstreamOutputObjects =
            new List<(DataReference Output, Guid ProviderIdentifier)>();
        private readonly List<UpstreamOutputInformation> _removedUpstreamOutputObjects = new List<UpstreamOutputInformation>();

        /// <summary>
        /// Creates an empty scope of the anchor.
        /// </summary>
        public TaskScope(UserObject anchorObject)
        {
            _anchorObject = anchorObject;
        }

        /// <summary>Whether an upstream task was disconnected.</summary>
        public bool UpstreamTaskHasBeenDisconnected { get; set; }

        /// <summary>The output objects of the upstream tasks.</summary>
        public IEnumerable<UserObject> InputObjects => _inputObjects;

        /// <summary>The outputs of upstream providers that are not tasks, with the provider's identifier.</summary>
        public IEnumerable<(DataReference Output, Guid ProviderIdentifier)> NonTaskUpstreamOutputObjects => _nonTaskUpstreamOutputObjects;

        /// <summary>The upstream outputs that were removed.</summary>
        public IEnumerable<UpstreamOutputInformation> RemovedUpstreamOutputObjects => _removedUpstreamOutputObjects;

        /// <summary>The anchor object.</summary>
        public UserObject GetAnchorObject()
        {
            return _anchorObject;
        }

        /// <summary>Adds an output object of an upstream task.</summary>
        public void AddInputObjectforDownstream(UserObject inputObject)
        {
            _inputObjects.Add(inputObject);
        }

        /// <summary>Adds the output of an upstream provider that is not a task.</summary>
        public void AddNonTaskUpstreamOutputObject(DataReference upstreamOutput, Guid upstreamProviderIdentifier)
        {
            _nonTaskUpstreamOutputObjects.Add((upstreamOutput, upstreamProviderIdentifier));
        }

        /// <summary>Adds an upstream output that was removed.</summary>
        public void AddRemovedUpstreamOutputObjects(UpstreamOutputInformation removed)
        {
            _removedUpstreamOutputObjects.Add(removed);
        }

        /// <summary>
        /// One scope of the anchor holding all that the given scopes hold.
        /// </summary>
        public static TaskScope CombineScopes(UserObject anchorObject, IEnumerable<TaskScope> scopes)
        {
            var combined = new TaskScope(anchorObject);
            foreach (var scope in scopes)
            {
                combined._inputObjects.AddRange(scope._inputObjects.Except(combined._inputObjects));
                combined._nonTaskUpstreamOutputObjects.AddRange(scope._nonTaskUpstreamOutputObjects);
                combined._removedUpstreamOutputObjects.AddRange(scope._removedUpstreamOutputObjects);
                combined.UpstreamTaskHasBeenDisconnected |= scope.UpstreamTaskHasBeenDisconnected;
            }

            return combined;
        }
    }
}

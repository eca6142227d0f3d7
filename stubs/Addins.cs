// Stand-in for the Melmedex add-in data transfer: the input connections of a component's container.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;

namespace Melmedex.Addins.Infrastructure.DataTransfer
{
    /// <summary>
    /// A connection from an upstream provider to this container.
    /// </summary>
    public class ContainerInputConnection
    {
        /// <summary>
        /// Creates the connection.
        /// </summary>
        public ContainerInputConnection(
            string dataTransferType,
            DataContainerReference upstreamProviderDataContainer,
            DataReference upstreamProviderDataEntity,
            Guid connectionIdentifier)
        {
            DataTransferType = dataTransferType;
            UpstreamProviderDataContainer = upstreamProviderDataContainer;
            UpstreamProviderDataEntity = upstreamProviderDataEntity;
            ConnectionIdentifier = connectionIdentifier;
        }

        /// <summary>The type of the data transferred.</summary>
        public string DataTransferType { get; }

        /// <summary>The upstream provider's container.</summary>
        public DataContainerReference UpstreamProviderDataContainer { get; }

        /// <summary>The upstream object that provides the data.</summary>
        public DataReference UpstreamProviderDataEntity { get; }

        /// <summary>The connection's identifier.</summary>
        public Guid ConnectionIdentifier { get; }
    }

    /// <summary>
    /// The input connections of a container.
    /// </summary>
    public class ContainerInputConnections : DataObject
    {
        private readonly List<ContainerInputConnection> _connections = new List<ContainerInputConnection>();

        /// <summary>Adds a connection.</summary>
        public void Add(ContainerInputConnection connection)
        {
            _connections.Add(connection);
        }

        /// <summary>The connections, as a snapshot.</summary>
        public IEnumerable<ContainerInputConnection> BuildConnectionSet()
        {
            return _connections.ToList();
        }
    }
}

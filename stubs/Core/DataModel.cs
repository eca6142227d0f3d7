// Stand-in for the Melmedex host platform: an in-memory project of containers and data objects,
// with references that bind through the current project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Utilities;
using Melmedex.Utilities.Collections;

namespace Melmedex.Core.DataModel
{
    /// <summary>
    /// Names a data object by its container and name; binds through the current project.
    /// </summary>
    public class DataReference : IEquatable<DataReference>
    {
        /// <summary>
        /// Creates a reference to the named object of the given container.
        /// </summary>
        public DataReference(DataContainerReference container, string name, string type)
        {
            Container = container;
            Name = name;
            Type = type;
        }

        /// <summary>The container that holds the object.</summary>
        public DataContainerReference Container { get; }

        /// <summary>The object's name.</summary>
        public string Name { get; }

        /// <summary>The object's name.</summary>
        public string BaseName => Name;

        /// <summary>The object's type name.</summary>
        public string Type { get; }

        /// <summary>
        /// Resolves the object through the current project; throws when it is gone or of another type.
        /// </summary>
        public T Bind<T>()
        {
            return CurrentContext.AsQueryContext.Project.Bind<T>(this);
        }

        /// <summary>
        /// Resolves the object through the current project; false when it is gone or of another type.
        /// </summary>
        public bool TryBind<T>(out T value)
        {
            return CurrentContext.AsQueryContext.Project.TryBind(this, out value);
        }

        public bool Equals(DataReference other)
        {
            return other is not null && Equals(Container, other.Container) && Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DataReference);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Container, Name);
        }

        public override string ToString()
        {
            return Container?.Name + "/" + Name;
        }

        public static bool operator ==(DataReference left, DataReference right)
        {
            return left?.Equals(right) ?? right is null;
        }

        public static bool operator !=(DataReference left, DataReference right)
        {
            return !(left == right);
        }
    }

    /// <summary>
    /// A set of distinct references.
    /// </summary>
    public class DataReferenceSet : IEnumerable<DataReference>
    {
        private readonly List<DataReference> _references;

        /// <summary>
        /// Creates the set from the given references.
        /// </summary>
        public DataReferenceSet(IEnumerable<DataReference> references)
        {
            _references = references.Distinct().ToList();
        }

        public IEnumerator<DataReference> GetEnumerator()
        {
            return _references.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Melmedex.Core.DataModel.DataObjects
{
    /// <summary>
    /// An object kept in a data container.
    /// </summary>
    public class DataObject
    {
        private static long _lastNumber;
        private string _displayText;

        /// <summary>
        /// Creates the object with a type name (its class name by default) and a name unique in the process.
        /// </summary>
        public DataObject(string typeName = null, string name = null)
        {
            TypeName = typeName ?? GetType().Name;
            Name = name ?? TypeName + ":" + Interlocked.Increment(ref _lastNumber);
        }

        /// <summary>The object's name in its container.</summary>
        public string Name { get; }

        /// <summary>The object's type name.</summary>
        public string TypeName { get; }

        /// <summary>The container that holds the object, null when it holds none.</summary>
        public DataObjectContainer Container { get; internal set; }

        /// <summary>The text shown for the object; never null.</summary>
        public string DisplayText
        {
            get => _displayText ?? string.Empty;
            set => _displayText = value;
        }

        /// <summary>
        /// Sets the named property of the object.
        /// </summary>
        public void SetProperty(string propertyName, object value)
        {
            GetType().GetProperty(propertyName).SetValue(this, value);
        }
    }

    /// <summary>
    /// A container of data objects in a project.
    /// </summary>
    public class DataObjectContainer
    {
        private readonly List<DataObject> _dataObjects = new List<DataObject>();

        /// <summary>
        /// Creates a container of the given type.
        /// </summary>
        public DataObjectContainer(string type)
        {
            Type = type;
        }

        /// <summary>The container's type.</summary>
        public string Type { get; }

        /// <summary>The container's name in its project.</summary>
        public string Name { get; private set; }

        /// <summary>The project that holds the container.</summary>
        public Project Project { get; private set; }

        /// <summary>The reference to this container.</summary>
        public DataContainerReference ContainerReference { get; private set; }

        /// <summary>The context of the container's project.</summary>
        public IWriteContext WriteContext => Project?.Context;

        internal object SyncRoot { get; } = new object();

        /// <summary>
        /// The objects of type T, as a snapshot.
        /// </summary>
        public IEnumerable<T> GetDataObjectsByType<T>()
        {
            return _dataObjects.OfType<T>().ToList();
        }

        /// <summary>
        /// The objects with the given type name, as a snapshot.
        /// </summary>
        public IEnumerable<DataObject> GetDataObjectsByType(string typeName)
        {
            return _dataObjects.Where(dataObject => dataObject.TypeName == typeName).ToList();
        }

        /// <summary>
        /// Adds the object to this container.
        /// </summary>
        public void AddDataObject(DataObject dataObject)
        {
            dataObject.Container = this;
            _dataObjects.Add(dataObject);
        }

        /// <summary>
        /// Removes the object from this container.
        /// </summary>
        public void DeleteDataObject(DataObject dataObject)
        {
            if (_dataObjects.Remove(dataObject))
            {
                dataObject.Container = null;
            }
        }

        internal DataObject Find(string name)
        {
            return _dataObjects.FirstOrDefault(dataObject => dataObject.Name == name);
        }

        internal void AttachTo(Project project, string name)
        {
            Project = project;
            Name = name;
            ContainerReference = new DataContainerReference(name, Type);
        }
    }
}

namespace Melmedex.Core.DataModel.ProjectSystem
{
    /// <summary>
    /// Names a container of the current project.
    /// </summary>
    public class DataContainerReference : IEquatable<DataContainerReference>
    {
        /// <summary>
        /// Creates a reference to the named container.
        /// </summary>
        public DataContainerReference(string name, string type)
        {
            Name = name;
            Type = type;
        }

        /// <summary>The container's name.</summary>
        public string Name { get; }

        /// <summary>The container's type.</summary>
        public string Type { get; }

        public bool Equals(DataContainerReference other)
        {
            return other is not null && Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DataContainerReference);
        }

        public override int GetHashCode()
        {
            return Name?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// A project: its folder and its containers.
    /// </summary>
    public class Project
    {
        private readonly List<DataObjectContainer> _containers = new List<DataObjectContainer>();

        /// <summary>
        /// Creates an empty project kept in the given folder.
        /// </summary>
        public Project(string directory)
        {
            Directory = directory;
            Context = new ProjectContext(this);
        }

        /// <summary>The project's folder.</summary>
        public string Directory { get; }

        /// <summary>The context that works on this project.</summary>
        public ProjectContext Context { get; }

        /// <summary>The project's containers, as a snapshot.</summary>
        public IEnumerable<DataObjectContainer> Containers => _containers.ToList();

        /// <summary>
        /// Adds the container under a name unique in the project; null when it is already in a project.
        /// </summary>
        public DataContainerReference AddContainer(DataObjectContainer container, string containerName, string key)
        {
            if (container.Project != null)
            {
                return null;
            }

            var name = containerName;
            for (var number = 2; _containers.Any(existing => existing.Name == name); number++)
            {
                name = containerName + " " + number;
            }

            container.AttachTo(this, name);
            _containers.Add(container);
            return container.ContainerReference;
        }

        /// <summary>
        /// The container that the reference names, or null.
        /// </summary>
        public DataObjectContainer GetContainer(DataContainerReference reference)
        {
            return _containers.FirstOrDefault(container => container.ContainerReference.Equals(reference));
        }

        /// <summary>
        /// Resolves the reference; throws when the object is gone or of another type.
        /// </summary>
        public T Bind<T>(DataReference reference)
        {
            if (!TryBind(reference, out T value))
            {
                throw new InvalidOperationException($"{reference} does not name a {typeof(T).Name} of the project.");
            }

            return value;
        }

        /// <summary>
        /// Resolves the reference; false when the object is gone or of another type.
        /// </summary>
        public bool TryBind<T>(DataReference reference, out T value)
        {
            if (reference?.Container != null && GetContainer(reference.Container)?.Find(reference.Name) is T found)
            {
                value = found;
                return true;
            }

            value = default;
            return false;
        }

        internal IDisposable Lock(DataContainerReference reference)
        {
            var syncRoot = GetContainer(reference)?.SyncRoot;
            if (syncRoot == null)
            {
                return new DisposableAction(() => { });
            }

            Monitor.Enter(syncRoot);
            return new DisposableAction(() => Monitor.Exit(syncRoot));
        }
    }
}

namespace Melmedex.Core.DataModel.DataContainers
{
    /// <summary>
    /// The modified upstream containers of a component, by data transfer type.
    /// </summary>
    public class SourceContainerDictionary : ReadOnlyDictionary<string, List<DataContainerReference>>
    {
        /// <summary>
        /// Wraps the given dictionary.
        /// </summary>
        public SourceContainerDictionary(IDictionary<string, List<DataContainerReference>> dictionary)
            : base(dictionary)
        {
        }
    }
}

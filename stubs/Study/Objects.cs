// Stand-in for the Melmedex study application core: user objects, their database and their states.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Core.Objects
{
    /// <summary>
    /// How a physics definition is calculated.
    /// </summary>
    public enum CalculationType
    {
        Unknown,
        Static,
        Transient,
        Transfer
    }

    /// <summary>
    /// Which related objects to get.
    /// </summary>
    [Flags]
    public enum GetObjectsFlags
    {
        Children = 1,
        DeclarationProviders = 2
    }

    /// <summary>
    /// A kind of physics; regions together combine theirs.
    /// </summary>
    [Flags]
    public enum PhysicsType
    {
        None = 0,
        Fluid = 1,
        Structural = 2,
        Thermal = 4,
        Electric = 8
    }

    /// <summary>
    /// Makes user objects by type name.
    /// </summary>
    public static class CreationFactory
    {
        /// <summary>
        /// Makes an object of the type name (of the class of that name here, if any), shown by that name, under the parent.
        /// </summary>
        public static UserObject CreateEntity(string typeName, UserObject parent)
        {
            var type = typeof(UserObject).Assembly.GetType(typeof(UserObject).Namespace + "." + typeName);
            var entity = type != null && typeof(UserObject).IsAssignableFrom(type)
                ? (UserObject)Activator.CreateInstance(type)
                : new UserObject(typeName);
            entity.DisplayText = typeName;
            parent.AddChild(entity);
            return entity;
        }
    }

    /// <summary>
    /// The user objects of the study's container, under the Simulation.
    /// </summary>
    public class Database
    {
        /// <summary>Creates the database with its Simulation in the container.</summary>
        public Database(DataObjectContainer container)
        {
            Container = container;
            Simulation = new UserObject("Simulation") { Database = this };
            container.AddDataObject(Simulation);
        }

        /// <summary>The container.</summary>
        public DataObjectContainer Container { get; }

        /// <summary>The root object.</summary>
        public UserObject Simulation { get; }

        /// <summary>How many suppressors hold back secondary actions.</summary>
        public int SecondaryActionSuppressionCount { get; internal set; }
    }

    /// <summary>
    /// An object of the study: children, referenced objects, state, generated data and output messages.
    /// </summary>
    public class UserObject : DataObject, IProvideGeneratedData
    {
        private readonly List<UserObject> _children = new List<UserObject>();
        private readonly List<UserObject> _references = new List<UserObject>();
        private StateInformation _state = new StateInformation();

        /// <summary>Creates an object of the given type (its class name by default).</summary>
        public UserObject(string typeString = null)
            : base(typeString)
        {
        }

        /// <summary>The object's type.</summary>
        public string TypeString => TypeName;

        /// <summary>The object above this one.</summary>
        public UserObject Parent { get; private set; }

        /// <summary>The database that holds the object.</summary>
        public Database Database { get; internal set; }

        public GeneratedDataInfo GeneratedDataInfo { get; } = new GeneratedDataInfo();

        /// <summary>The messages of the object's last run.</summary>
        public List<string> OutputMessages { get; } = new List<string>();

        /// <summary>Puts the child under this object, in this object's container.</summary>
        public void AddChild(UserObject child)
        {
            child.Parent = this;
            child.Database = Database;
            _children.Add(child);
            Container?.AddDataObject(child);
        }

        /// <summary>Makes this object reference the given one.</summary>
        public void AddReference(UserObject referencedObject)
        {
            _references.Add(referencedObject);
        }

        /// <summary>The state.</summary>
        public StateInformation GetState()
        {
            return _state;
        }

        /// <summary>Replaces the state.</summary>
        public void SetState(StateInformation state)
        {
            _state = state;
        }

        /// <summary>The object above this one, null for the root.</summary>
        public UserObject GetParentForCurrentPath()
        {
            return Parent;
        }

        /// <summary>The children and/or the referenced objects of type T.</summary>
        public IEnumerable<T> GetChildObjects<T>(GetObjectsFlags flags)
        {
            var objects = new List<UserObject>();
            if (flags.HasFlag(GetObjectsFlags.Children))
            {
                objects.AddRange(_children);
            }

            if (flags.HasFlag(GetObjectsFlags.DeclarationProviders))
            {
                objects.AddRange(_references);
            }

            return objects.Distinct().OfType<T>().ToList();
        }

        /// <summary>
        /// Duplicates the object and its children, but for children of the given types, under the parent;
        /// null when there is no parent. The mapping takes each original's reference to its duplicate's.
        /// </summary>
        public UserObject DuplicateRecursively(
            UserObject parent,
            bool notifyOnObjectDuplicated,
            IEnumerable<string> containerTypesToNotDuplicateRecursively,
            out Dictionary<DataReference, DataReference> oldPathToNewPathMapping)
        {
            oldPathToNewPathMapping = new Dictionary<DataReference, DataReference>();
            if (parent == null)
            {
                return null;
            }

            var duplicate = DuplicateUnder(parent, containerTypesToNotDuplicateRecursively.ToList(), oldPathToNewPathMapping);
            if (notifyOnObjectDuplicated)
            {
                NotifyOnObjectDuplicated(this, duplicate, oldPathToNewPathMapping);
            }

            return duplicate;
        }

        /// <summary>
        /// Points the references within the duplicate at the duplicates of the originals they named.
        /// </summary>
        public static void NotifyOnObjectDuplicated(
            UserObject original,
            UserObject duplicate,
            Dictionary<DataReference, DataReference> oldPathToNewPathMapping)
        {
            for (var index = 0; index < duplicate._references.Count; index++)
            {
                if (oldPathToNewPathMapping.TryGetValue(duplicate._references[index].GetDataReference(), out var newPath))
                {
                    duplicate._references[index] = newPath.Bind<UserObject>();
                }
            }

            foreach (var child in duplicate._children)
            {
                NotifyOnObjectDuplicated(original, child, oldPathToNewPathMapping);
            }
        }

        private UserObject DuplicateUnder(UserObject parent, List<string> typesToNotDuplicate, Dictionary<DataReference, DataReference> mapping)
        {
            var duplicate = CreationFactory.CreateEntity(TypeString, parent);
            foreach (var property in GetType().GetProperties().Where(property => property.SetMethod?.IsPublic == true))
            {
                property.SetValue(duplicate, property.GetValue(this));
            }

            duplicate._state = new StateInformation(_state);
            duplicate.GeneratedDataInfo.GeneratedDataState = GeneratedDataInfo.GeneratedDataState;
            duplicate._references.AddRange(_references);
            mapping[this.GetDataReference()] = duplicate.GetDataReference();
            foreach (var child in _children.Where(child => !typesToNotDuplicate.Contains(child.TypeString)))
            {
                child.DuplicateUnder(duplicate, typesToNotDuplicate, mapping);
            }

            return duplicate;
        }
    }

    /// <summary>
    /// The physics definition of a study: its calculation and the objects that carry its messages.
    /// </summary>
    public class PhysicsDefinition : UserObject
    {
        private readonly List<DataReference> _objectsWithMessages = new List<DataReference>();

        /// <summary>How the physics is calculated.</summary>
        public CalculationType CalculationType { get; set; }

        /// <summary>Notes that the object carries messages of this definition.</summary>
        public void AddObjectThatHasAssociatedMessages(DataReference objectWithMessages)
        {
            _objectsWithMessages.Add(objectWithMessages);
        }

        /// <summary>The objects that carry messages of this definition.</summary>
        public IEnumerable<DataReference> GetObjectsThatHaveAssociatedMessages()
        {
            return _objectsWithMessages.ToList();
        }

        /// <summary>Forgets the objects that carry messages.</summary>
        public void ClearObjectsThatHaveAssociatedMessages()
        {
            _objectsWithMessages.Clear();
        }
    }

    /// <summary>
    /// A region of a physics definition and its physics.
    /// </summary>
    public class PhysicsRegion : UserObject
    {
        /// <summary>The region's physics.</summary>
        public PhysicsType PhysicsType { get; set; }
    }
}

namespace Melmedex.Study.Core.State
{
    /// <summary>
    /// Whether an object is valid.
    /// </summary>
    public enum ValidationState
    {
        Valid,
        Invalid,
        NotSupported
    }

    /// <summary>
    /// The state of the data that an object generates.
    /// </summary>
    public enum GeneratedDataState
    {
        Needed,
        Stale,
        PartiallyUpToDate,
        UpToDate
    }

    /// <summary>
    /// The level of a state message.
    /// </summary>
    public enum StateMessageLevel
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// An object that generates data.
    /// </summary>
    public interface IProvideGeneratedData
    {
        /// <summary>The state of the generated data.</summary>
        GeneratedDataInfo GeneratedDataInfo { get; }
    }

    /// <summary>
    /// The state of an object's generated data; none is generated at first.
    /// </summary>
    public class GeneratedDataInfo
    {
        /// <summary>The state.</summary>
        public GeneratedDataState GeneratedDataState { get; set; } = GeneratedDataState.Needed;
    }

    /// <summary>
    /// A message on an object's state.
    /// </summary>
    public class StateMessage
    {
        /// <summary>Creates the message.</summary>
        public StateMessage(string text, StateMessageLevel level)
        {
            Text = text;
            Level = level;
        }

        /// <summary>The text.</summary>
        public string Text { get; }

        /// <summary>The level.</summary>
        public StateMessageLevel Level { get; }
    }

    /// <summary>
    /// An object's validation state and state messages.
    /// </summary>
    public class StateInformation
    {
        private readonly List<StateMessage> _messages = new List<StateMessage>();

        /// <summary>A valid state without messages.</summary>
        public StateInformation()
        {
        }

        /// <summary>A copy of the given state.</summary>
        public StateInformation(StateInformation source)
        {
            ValidationState = source.ValidationState;
            _messages.AddRange(source._messages);
        }

        /// <summary>The validation state.</summary>
        public ValidationState ValidationState { get; set; }

        /// <summary>The messages.</summary>
        public IEnumerable<StateMessage> Messages => _messages;

        /// <summary>Adds a message.</summary>
        public void AddStateMessage(StateMessage message)
        {
            _messages.Add(message);
        }
    }
}

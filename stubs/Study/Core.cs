// Stand-in for the Melmedex study application core that tasks plug into: locks, the study's data
// container, suppressors, duplication, adapters, navigation and messaging.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.ProjectSchematic.Data;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Core
{
    /// <summary>
    /// Takes container locks; a lock already held by the caller is taken again at no cost.
    /// </summary>
    public static class ContainerLockHelper
    {
        /// <summary>Takes the container's lock for writing until disposed.</summary>
        public static IDisposable TakeWriteLockIfNecessary(this DataContainerReference container)
        {
            return CurrentContext.AsWriteContext.ContainerWriteLock(container);
        }

        /// <summary>Takes the container's lock for reading until disposed.</summary>
        public static IDisposable TakeReadLockIfNecessary(this DataContainerReference container)
        {
            return CurrentContext.AsWriteContext.ContainerWriteLock(container);
        }
    }
}

namespace Melmedex.Study.Core.Common
{
    /// <summary>
    /// The study's data container: its database of user objects.
    /// </summary>
    public class ASimDataContainer : DataObjectContainer
    {
        /// <summary>Creates the container with a database holding the Simulation.</summary>
        public ASimDataContainer()
            : base("ASim")
        {
            Database = new Database(this);
        }

        /// <summary>The database.</summary>
        public Database Database { get; }

        /// <summary>The object groups cached per task name for the views.</summary>
        public Dictionary<string, List<DataReference>> DataGroups { get; } = new Dictionary<string, List<DataReference>>();

        /// <summary>How many suppressors hold back data group events.</summary>
        public int DataGroupEventSuppressionCount { get; internal set; }
    }

    /// <summary>
    /// Finds the study's data container.
    /// </summary>
    public static class DataContainerHelper
    {
        /// <summary>
        /// The study's data container of the current project, made with its schematic component on first use.
        /// </summary>
        public static ASimDataContainer GetASimDataContainer()
        {
            var project = CurrentContext.AsQueryContext.Project;
            var container = project.Containers.OfType<ASimDataContainer>().FirstOrDefault();
            if (container == null)
            {
                container = new ASimDataContainer();
                var reference = project.AddContainer(container, "ASim", "ASim");
                SchematicContainer.Current.AddComponent("Study", null, reference);
            }

            return container;
        }

        /// <summary>
        /// Forgets the cached data group of the task in the study's container that held its anchor.
        /// </summary>
        public static void ClearASimDataContainerDataGroups(DataContainerReference anchorContainer, DataObject task)
        {
            if (anchorContainer != null &&
                CurrentContext.AsQueryContext.Project.GetContainer(anchorContainer) is ASimDataContainer container)
            {
                container.DataGroups.Remove(task.Name);
            }
        }
    }

    /// <summary>
    /// Holds back the data group events of a container until disposed.
    /// </summary>
    public class DataGroupEventsSuppressor : IDisposable
    {
        private readonly ASimDataContainer _container;

        /// <summary>Starts holding back the container's events.</summary>
        public DataGroupEventsSuppressor(DataObjectContainer container)
        {
            _container = container as ASimDataContainer;
            if (_container != null)
            {
                _container.DataGroupEventSuppressionCount++;
            }
        }

        public void Dispose()
        {
            if (_container != null)
            {
                _container.DataGroupEventSuppressionCount--;
            }
        }
    }

    /// <summary>
    /// Numbers the display texts of duplicates.
    /// </summary>
    public static class ObjectDuplicator
    {
        /// <summary>
        /// A pattern that matches the text without its trailing number, with the number, if any, as group 1.
        /// </summary>
        public static string GetDuplicateNumericRegex(string displayText)
        {
            return "^" + Regex.Escape(RemoveDuplicateNumber(displayText)) + @"(?: (\d+))?$";
        }

        /// <summary>The text without its trailing number, followed by the given number.</summary>
        public static string FormatDisplayText(string displayText, int duplicateNumber)
        {
            return RemoveDuplicateNumber(displayText) + " " + duplicateNumber;
        }

        private static string RemoveDuplicateNumber(string displayText)
        {
            return Regex.Replace(displayText, @" \d+$", string.Empty);
        }
    }

    /// <summary>
    /// Counts the suppressors of scope changed events; while one is held, none is raised.
    /// </summary>
    public class ScopeChangedEventSuppressorSemaphore
    {
        /// <summary>How many suppressors are held.</summary>
        public int Count { get; internal set; }

        /// <summary>Whether a suppressor is held.</summary>
        public bool IsHeld => Count > 0;
    }

    /// <summary>
    /// Holds back scope changed events until disposed.
    /// </summary>
    public class ScopeChangedEventSuppressor : IDisposable
    {
        private readonly ScopeChangedEventSuppressorSemaphore _semaphore;

        /// <summary>Starts holding back the events.</summary>
        public ScopeChangedEventSuppressor(ScopeChangedEventSuppressorSemaphore semaphore)
        {
            _semaphore = semaphore;
            _semaphore.Count++;
        }

        public void Dispose()
        {
            _semaphore.Count--;
        }
    }

    /// <summary>
    /// Holds back the secondary actions of a database until disposed.
    /// </summary>
    public class SecondaryActionSuppressor : IDisposable
    {
        private readonly Database _database;

        /// <summary>Starts holding back the database's secondary actions.</summary>
        public SecondaryActionSuppressor(Database database)
        {
            _database = database;
            _database.SecondaryActionSuppressionCount++;
        }

        public void Dispose()
        {
            _database.SecondaryActionSuppressionCount--;
        }
    }

    /// <summary>
    /// A failure whose message is meant for the user.
    /// </summary>
    public class UserReadableFailureException : Exception
    {
        /// <summary>Creates the failure with the given message.</summary>
        public UserReadableFailureException(string message)
            : base(message)
        {
        }
    }
}

namespace Melmedex.Study.Core.Commands
{
    /// <summary>
    /// The progress of an update.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
    }
}

namespace Melmedex.Study.Core.Contracts.DynamicCommands
{
    /// <summary>
    /// A command of a task's endpoint.
    /// </summary>
    public interface IDynamicCommand
    {
    }

    /// <summary>
    /// The dynamic commands of a task's endpoint; the host hands it in.
    /// </summary>
    public interface IDynamicCommandContainer
    {
    }
}

namespace Melmedex.Study.Core.ExtensionMethods
{
    /// <summary>
    /// Extensions of the study core.
    /// </summary>
    public static class StudyCoreExtensions
    {
        /// <summary>The reference to the object in its container.</summary>
        public static DataReference GetDataReference(this DataObject dataObject)
        {
            return new DataReference(dataObject.Container?.ContainerReference, dataObject.Name, dataObject.TypeName);
        }

        /// <summary>Tells the current project that its scope changed.</summary>
        public static void FireScopeChanged(this DataReference reference, Type sourceType, string sourceMember)
        {
            CurrentContext.AsWriteContext.EventManager.FireScopeChanged(sourceType, sourceMember);
        }

        /// <summary>The physics of all the regions together.</summary>
        public static PhysicsType GetCombinedPhysicsType(this IEnumerable<PhysicsRegion> regions)
        {
            return regions.Aggregate(PhysicsType.None, (combined, region) => combined | region.PhysicsType);
        }
    }
}

namespace Melmedex.Study.Core.FrameworkAdapters
{
    /// <summary>
    /// The design points of the study: the active one and those retained.
    /// </summary>
    public class ParameterManagerAdapterForUnlockedStudy
    {
        private static readonly DataContainerReference DesignPointContainer =
            new DataContainerReference("Parameters", "ParameterManager");

        /// <summary>The name of the active design point.</summary>
        public string ActiveDesignPointName { get; set; } = "DP0";

        /// <summary>The names of the retained design points.</summary>
        public ISet<string> RetainedDesignPointNames { get; } = new HashSet<string> { "DP0" };

        /// <summary>The active design point, null without a project.</summary>
        public DataReference GetActiveDesignPoint(IQueryContext context)
        {
            return context?.Project == null ? null : new DataReference(DesignPointContainer, ActiveDesignPointName, "DesignPoint");
        }

        /// <summary>Whether the design point is retained.</summary>
        public bool IsDesignPointRetained(DataReference designPoint)
        {
            return RetainedDesignPointNames.Contains(designPoint.Name);
        }
    }
}

namespace Melmedex.Study.Core.Gui
{
    /// <summary>
    /// Keeps which objects the views may not navigate to.
    /// </summary>
    public class UserObjectNavigationManager
    {
        private static readonly UserObjectNavigationManager Manager = new UserObjectNavigationManager();
        private readonly HashSet<UserObject> _notNavigable = new HashSet<UserObject>();

        /// <summary>The manager.</summary>
        public static UserObjectNavigationManager GetNavigationManager()
        {
            return Manager;
        }

        /// <summary>Keeps the views from navigating to the object.</summary>
        public void RegisterObjectNotNavigable(UserObject userObject)
        {
            _notNavigable.Add(userObject);
        }

        /// <summary>Whether the views may navigate to the object.</summary>
        public bool IsNavigable(UserObject userObject)
        {
            return !_notNavigable.Contains(userObject);
        }
    }
}

namespace Melmedex.Study.Core.Messaging
{
    /// <summary>
    /// Messaging extensions of user objects.
    /// </summary>
    public static class MessagingExtensions
    {
        /// <summary>Clears the output messages of the object and of all objects under it.</summary>
        public static void ClearOutputMessagesForThisAndAllChildren(this UserObject userObject)
        {
            userObject.OutputMessages.Clear();
            foreach (var child in userObject.GetChildObjects<UserObject>(GetObjectsFlags.Children))
            {
                child.ClearOutputMessagesForThisAndAllChildren();
            }
        }
    }
}

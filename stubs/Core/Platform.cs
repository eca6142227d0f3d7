// Stand-in for the Melmedex host platform: contexts, call arguments, locale, messaging and progress.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melmedex.Core.Data;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Messaging.MessageStorage;
using Melmedex.Study.Core.Common;
using Melmedex.Utilities;

namespace Melmedex.Core.Commands
{
    /// <summary>
    /// Hands out the context of the current project.
    /// </summary>
    public static class CurrentContext
    {
        private static ProjectContext _current;

        /// <summary>
        /// Makes a new, empty project kept in the given folder the current one.
        /// </summary>
        public static Project OpenNewProject(string directory)
        {
            var project = new Project(directory);
            _current = project.Context;
            return project;
        }

        /// <summary>The current context, for queries.</summary>
        public static IQueryContext AsQueryContext => _current;

        /// <summary>The current context, for writes.</summary>
        public static IWriteContext AsWriteContext => _current;

        /// <summary>The current context, with full rights.</summary>
        public static IFullContext AsFullContext => _current;

        /// <summary>The current context, for protected commands.</summary>
        public static IProtectedContext AsProtectedContext => _current;

        /// <summary>Whether there is a context to query.</summary>
        public static bool IsQueryContext => _current != null;
    }

    /// <summary>
    /// A context that reads a project.
    /// </summary>
    public interface IQueryContext
    {
        /// <summary>The project.</summary>
        Project Project { get; }

        /// <summary>Whether the context holds the given value under the key.</summary>
        bool HasMatchingData(string key, object value);
    }

    /// <summary>
    /// A context that writes a project.
    /// </summary>
    public interface IWriteContext : IQueryContext
    {
        /// <summary>The project's event manager.</summary>
        IEventManager EventManager { get; }

        /// <summary>Takes the container's lock until disposed.</summary>
        IDisposable ContainerWriteLock(DataContainerReference container);

        /// <summary>Calls the named method of the referenced object with the arguments, and waits for it.</summary>
        void InvokeMethodAndWait(DataReference target, string methodName, ArgumentDictionary arguments);
    }

    /// <summary>
    /// A context with full rights on a project.
    /// </summary>
    public interface IFullContext : IWriteContext
    {
    }

    /// <summary>
    /// A context for protected commands.
    /// </summary>
    public interface IProtectedContext : IWriteContext
    {
    }

    /// <summary>
    /// Raises the project's events.
    /// </summary>
    public interface IEventManager
    {
        /// <summary>Tells listeners that the scope of the project changed.</summary>
        void FireScopeChanged(Type sourceType, string sourceMember);
    }

    /// <summary>
    /// Raises scope changes, unless they are suppressed.
    /// </summary>
    public class EventManager : IEventManager
    {
        /// <summary>Raised with the source type and member of each scope change.</summary>
        public event Action<Type, string> ScopeChanged;

        public void FireScopeChanged(Type sourceType, string sourceMember)
        {
            if (!Singleton<ScopeChangedEventSuppressorSemaphore>.Instance.IsHeld)
            {
                ScopeChanged?.Invoke(sourceType, sourceMember);
            }
        }
    }

    /// <summary>
    /// The one context of a project: query, write, full and protected.
    /// </summary>
    public class ProjectContext : IFullContext, IProtectedContext
    {
        private readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        internal ProjectContext(Project project)
        {
            Project = project;
        }

        public Project Project { get; }

        public IEventManager EventManager { get; } = new EventManager();

        /// <summary>
        /// Keeps the value under the key.
        /// </summary>
        public void SetData(string key, object value)
        {
            _data[key] = value;
        }

        public bool HasMatchingData(string key, object value)
        {
            return _data.TryGetValue(key, out var stored) && Equals(stored, value);
        }

        public IDisposable ContainerWriteLock(DataContainerReference container)
        {
            return Project.Lock(container);
        }

        public void InvokeMethodAndWait(DataReference target, string methodName, ArgumentDictionary arguments)
        {
            var targetObject = Project.Bind<DataObject>(target);
            targetObject.GetType().GetMethod(methodName).Invoke(targetObject, new object[] { arguments });
        }
    }
}

namespace Melmedex.Core.Data
{
    /// <summary>
    /// Named arguments of a method call.
    /// </summary>
    public class ArgumentDictionary : Dictionary<string, object>
    {
    }

    /// <summary>
    /// A value that a called method hands back.
    /// </summary>
    public class Output<T>
    {
        private T _value;

        /// <summary>The value handed back.</summary>
        public T Get()
        {
            return _value;
        }

        /// <summary>Hands back the value.</summary>
        public void Set(T value)
        {
            _value = value;
        }
    }
}

namespace Melmedex.Core.Locale
{
    /// <summary>
    /// Formats user-facing text.
    /// </summary>
    public static class Message
    {
        /// <summary>
        /// Formats the text with the arguments; text without arguments is kept as it is.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            return args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }
}

namespace Melmedex.Core.Messaging.MessageStorage
{
    /// <summary>
    /// Which messages of a source to clear.
    /// </summary>
    public enum ClearMessagesOption
    {
        ExcludingProblems,
        IncludingProblems
    }

    /// <summary>
    /// The messages of the project, kept per source; a null source stands for the global messages.
    /// </summary>
    public static class MessageStore
    {
        private static readonly object GlobalSource = new object();
        private static readonly Dictionary<object, List<(string Text, bool IsProblem)>> Messages =
            new Dictionary<object, List<(string Text, bool IsProblem)>>();

        /// <summary>
        /// Adds a message of the source.
        /// </summary>
        public static void Add(object source, string text, bool isProblem = false)
        {
            var key = source ?? GlobalSource;
            if (!Messages.TryGetValue(key, out var messages))
            {
                Messages[key] = messages = new List<(string Text, bool IsProblem)>();
            }

            messages.Add((text, isProblem));
        }

        /// <summary>
        /// The texts of the source's messages.
        /// </summary>
        public static IEnumerable<string> GetMessages(object source)
        {
            return Messages.TryGetValue(source ?? GlobalSource, out var messages)
                ? messages.Select(message => message.Text).ToList()
                : new List<string>();
        }

        internal static void Clear(object source, ClearMessagesOption option)
        {
            foreach (var messages in Messages.Where(entry => source == null || Equals(entry.Key, source)).Select(entry => entry.Value))
            {
                messages.RemoveAll(message => option == ClearMessagesOption.IncludingProblems || !message.IsProblem);
            }
        }
    }
}

namespace Melmedex.Core.Messaging.Commands
{
    /// <summary>
    /// Clears the messages of a source.
    /// </summary>
    public static class ClearMessagesBySourceCommand
    {
        /// <summary>
        /// Clears the messages of the source (those of every source for null).
        /// </summary>
        public static void InvokeAndWait(object source, ClearMessagesOption option)
        {
            MessageStore.Clear(source, option);
        }
    }
}

namespace Melmedex.Core.ProgressMonitoring
{
    /// <summary>Called when the monitored work is cancelled.</summary>
    public delegate void ProgressCancelledHandler(IProgressMonitor monitor);

    /// <summary>Called when the monitored work is interrupted.</summary>
    public delegate void ProgressInterruptedHandler(IProgressMonitor monitor);

    /// <summary>
    /// Follows the progress of a piece of work; the host hands it in.
    /// </summary>
    public interface IProgressMonitor
    {
        /// <summary>Raised when the work is cancelled.</summary>
        event ProgressCancelledHandler ProgressCancelled;

        /// <summary>Raised when the work is interrupted.</summary>
        event ProgressInterruptedHandler ProgressInterrupted;

        /// <summary>Starts the named work of the given size.</summary>
        void BeginTask(string name, double totalWork);

        /// <summary>Ends the work.</summary>
        void EndTask();

        /// <summary>A monitor for a share of the work.</summary>
        IProgressMonitor CreateSubProgressMonitor(double work);
    }
}

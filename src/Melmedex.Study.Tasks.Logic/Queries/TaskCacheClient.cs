using System.Collections.Generic;
using Melmedex.Core.DataModel;

namespace Melmedex.Study.Tasks.Logic.Queries
{
    /// <summary>
    /// Finds tasks by their anchor.
    /// </summary>
    public class TaskCacheClient
    {
        private readonly Dictionary<DataReference, Task> _tasksByAnchor = new Dictionary<DataReference, Task>();

        /// <summary>The cache.</summary>
        public static TaskCacheClient Instance { get; } = new TaskCacheClient();

        /// <summary>Keeps the task under its anchor; a task without an anchor is not kept.</summary>
        public void AddToCache(DataReference anchor, Task task)
        {
            if (anchor != null)
            {
                // The indexer replaces any task already kept under the anchor, so the most recent
                // call wins.
                _tasksByAnchor[anchor] = task;
            }
        }

        /// <summary>Forgets the task of the anchor.</summary>
        public void RemoveFromCache(DataReference anchor)
        {
            if (anchor != null)
            {
                _tasksByAnchor.Remove(anchor);
            }
        }

        /// <summary>The task kept under the anchor, or null.</summary>
        public Task GetTaskForAnchor(DataReference anchor)
        {
            // The anchor must not be null here, because the dictionary lookup rejects a null key,
            // unlike the guarded add and remove.
            return _tasksByAnchor.GetValueOrDefault(anchor);
        }
    }
}

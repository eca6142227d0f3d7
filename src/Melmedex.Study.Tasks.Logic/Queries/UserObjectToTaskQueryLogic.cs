using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Tasks.Logic.Queries
{
    /// <summary>
    /// Finds the task that an object belongs to.
    /// </summary>
    public static class UserObjectToTaskQueryLogic
    {
        /// <summary>
        /// The task whose anchor is the object or an object above it, or null.
        /// </summary>
        public static Task GetTaskThatContainsUserObject(UserObject userObject)
        {
            for (var current = userObject; current != null; current = current.GetParentForCurrentPath())
            {
                var task = TaskCacheClient.Instance.GetTaskForAnchor(current.GetDataReference());
                if (task != null)
                {
                    return task;
                }
            }

            return null;
        }
    }
}

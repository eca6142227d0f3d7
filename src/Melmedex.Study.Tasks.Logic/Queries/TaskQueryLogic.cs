using System.Collections.Generic;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Tasks.Logic.Queries
{
    /// <summary>
    /// Reads the state of a task from its anchor.
    /// </summary>
    public static class TaskQueryLogic
    {
        /// <summary>The validation state of the task's anchor.</summary>
        public static ValidationState GetValidationState(Task task)
        {
            return task.Anchor.Bind<UserObject>().GetState().ValidationState;
        }

        /// <summary>The generated data state of the task's anchor.</summary>
        public static GeneratedDataState GetGeneratedDataState(Task task)
        {
            return task.Anchor.Bind<UserObject>().GeneratedDataInfo.GeneratedDataState;
        }

        /// <summary>The simulation settings of the anchor: the objects under it.</summary>
        public static IEnumerable<UserObject> GetSimulationSettingUserObjects(UserObject anchor)
        {
            return anchor.GetChildObjects<UserObject>(GetObjectsFlags.Children);
        }

        /// <summary>The objects that the anchor references, which stand alone until referenced.</summary>
        public static IEnumerable<UserObject> GetIndependentUntilReferencedUserObjects(UserObject anchor)
        {
            return anchor.GetChildObjects<UserObject>(GetObjectsFlags.DeclarationProviders);
        }
    }
}

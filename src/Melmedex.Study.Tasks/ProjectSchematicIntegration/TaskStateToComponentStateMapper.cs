using Melmedex.ProjectSchematic;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Tasks.ProjectSchematicIntegration
{
    /// <summary>
    /// Turns a task's anchor states into its component state.
    /// </summary>
    public static class TaskStateToComponentStateMapper
    {
        /// <summary>
        /// Invalid or not supported: attention required; data needed or stale: update required;
        /// partially up to date and up to date as they are.
        /// </summary>
        public static ComponentState MapState(ValidationState validationState, GeneratedDataState generatedDataState)
        {
            if (validationState != ValidationState.Valid)
            {
                return new ComponentState(State.AttentionRequired);
            }

            switch (generatedDataState)
            {
                case GeneratedDataState.UpToDate:
                    return new ComponentState(State.UpToDate);
                case GeneratedDataState.PartiallyUpToDate:
                    return new ComponentState(State.PartiallyUpToDate);
                default:
                    return new ComponentState(State.UpdateRequired);
            }
        }
    }
}

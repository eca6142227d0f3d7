/*
 * Defines the operation signature that the group leaf-task helper runs once for each leaf task in
 * a task group.
 */
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.ProgressMonitoring;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.Adapters;

namespace Melmedex.Study.Tasks.Logic.Groups
{
    /// <summary>
    /// Each call gets a sub-monitor sized by the task type's share of progress, and no further
    /// calls start once the monitor reports cancellation or interruption.
    /// </summary>
    public delegate void LeafTaskDelegate(
        IProtectedContext context,
        IProgressMonitor progressMonitor,
        DataReference leafTaskDataReference,
        ProjectSchematicCommandAdapter projectSchematicCommandAdapter,
        TaskProjectSchematicQueryLogic projectSchematicQueryHelper);
}

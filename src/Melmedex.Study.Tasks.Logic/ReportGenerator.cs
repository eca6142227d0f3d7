/*
 * Builds, writes and clears task-level reports whose items live in ReportCacheClient, keyed by
 * design point name and task container name. GetTaskLevelReport walks each leaf task's simulation
 * process graph and flattens task groups into tasks. For every task with a UserObject anchor, it
 * either takes the cached items or regenerates them through UpdateReportInformationOnTask. That
 * method runs the reporting methods from the task's TaskRepository metadata and caches the
 * non-empty items. The active design point from the parameter manager adapter decides which cache
 * entries are read, cleared or refreshed. Regeneration only happens for an active design point
 * that is retained.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Locale;
using Melmedex.ProjectReporting;
using Melmedex.ProjectReporting.Queries;
using Melmedex.ProjectSchematic.Queries;
using Melmedex.ReportUtility.Interop;
using Melmedex.Study.Common.ExtensionMethod;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.FrameworkAdapters;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.IoC.AimDependencyResolver;
using Melmedex.Study.Tasks.Groups;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Study.Tasks.ProjectSchematicIntegration.Adapters;
using Melmedex.Utilities;

namespace Melmedex.Study.Tasks.Logic
{
    /// <summary>
    /// Class that uses CE's GenerateReport classes to handle Task level report operations
    /// </summary>
    public class ReportGenerator
    {
        /// <summary>
        /// Resolves both adapters from the IoC resolver; the other constructor takes them as
        /// arguments instead.
        /// </summary>
        public ReportGenerator()
        {
            _parameterManagerAdapterForUnlockedStudy =
                Resolver.Resolve<ParameterManagerAdapterForUnlockedStudy>();
            _projectSchematicQueryAdapter = Resolver.Resolve<ProjectSchematicQueryAdapter>();
        }

        public ReportGenerator(
            ParameterManagerAdapterForUnlockedStudy parameterManagerAdapterForUnlockedStudy,
            ProjectSchematicQueryAdapter projectSchematicQueryAdapter)
        {
            _parameterManagerAdapterForUnlockedStudy = parameterManagerAdapterForUnlockedStudy;
            _projectSchematicQueryAdapter = projectSchematicQueryAdapter;
        }

        // Should be equal to the value defined in ProjectReporting's ReportHelperMethods.cs for reportfilename
        public const string ReportFileName = "report.xml";

        /// <summary>
        /// Asks for the report directory of the given design point and container under the "AIM"
        /// add-in directory name, and blocks until the query returns.
        /// </summary>
        public static string GetReportDirectory(
            DataReference designPoint,
            DataContainerReference container,
            IQueryContext context)
        {
            return GetContainerReportDirectoryQuery.Create()
                .SetDesignPoint(designPoint)
                .SetContainer(container)
                .SetAddinDirectoryName("AIM")
                .InvokeAndWait(context);
        }

        /// <summary>
        /// The design point is read from the adapter at call time, so the result follows whichever
        /// design point is active then.
        /// </summary>
        public virtual string GetActiveDesignPointReportDirectory(
            DataContainerReference container,
            IQueryContext context)
        {
            var designPointReference = _parameterManagerAdapterForUnlockedStudy.GetActiveDesignPoint(context);

            return GetReportDirectory(designPointReference, container, context);
        }

        /// <summary>
        /// Get the task level report of the current project
        /// </summary>
        /// <param name="designPointName">name of the design point, only provide if you want Retained update only</param>
        public virtual Report GetTaskLevelReport(string designPointName = null)
        {
            var activeDesignPoint = _parameterManagerAdapterForUnlockedStudy.GetActiveDesignPoint(
                CurrentContext.AsQueryContext);

            // With no active design point there is nothing to compare the requested name against,
            // so an empty, untitled Report is returned.
            if (activeDesignPoint == null)
            {
                return new Report();
            }

            // updateActiveDP allows stale entries to be cleared and regenerated. It is true only
            // when the requested name is the active one or no name was given. Example: active
            // "DP1" and request "DP2" gives false, so only what is already cached for DP2 is read.
            var updateActiveDP = activeDesignPoint.Name == designPointName;
            if (designPointName == null)
            {
                designPointName = activeDesignPoint.Name;
                updateActiveDP = true;
            }

            var report = new Report(Message.Format("Study"));
            var rootSection = report.GetRootSection();
            // The index advances for every leaf task, even when its section is later dropped for
            // being empty. So if process 2 has no items, the sections read "Simulation Process 1"
            // and "Simulation Process 3".
            var simProcessIndex = 1;
            foreach (var leafTask in ProjectQueryLogic.GetAllLeafTasksInProject(CurrentContext.AsQueryContext))
            {
                var simulationProcessSection = new ReportSection(
                    Message.Format("Simulation Process {0}", simProcessIndex++));
                // Graph nodes bind either as a single Task or as a TaskGroup whose tasks are all
                // examined; any other node is skipped.
                foreach (var taskGroupOrTask in TaskGraphManagementQueryLogic.GetFullSimulationProcessGraph(leafTask))
                {
                    var tasksToLookAt = new List<Task>();
                    if (taskGroupOrTask.TryBind<Task>(out var task))
                    {
                        tasksToLookAt.Add(task);
                    }
                    else if (taskGroupOrTask.TryBind(out TaskGroup taskGroup))
                    {
                        tasksToLookAt.AddRange(taskGroup.GetTasks());
                    }
                    else
                    {
                        continue;
                    }

                    foreach (var tasklocal in tasksToLookAt)
                    {
                        // Tasks whose anchor does not bind as a UserObject get no section; the
                        // anchor's DisplayText titles the section of those that do.
                        if (tasklocal.Anchor.TryBind<UserObject>(out var taskAnchor))
                        {
                            // When the task's component is not ActiveUpToDate and the active
                            // design point is being reported, its cached items are dropped so they
                            // are not shown as current. Entries for other design points are left
                            // untouched.
                            if (GetComponentDisplayStateForTask(tasklocal.Container.ContainerReference).State != ComponentState.ActiveUpToDate &&
                                updateActiveDP)
                            {
                                ReportCacheClient.Instance.ClearReportForTask(designPointName, tasklocal.Container.Name);
                            }

                            // A non-empty cache entry is used as is. Only an empty entry on the
                            // active design point triggers regeneration, which fills the cache on
                            // success so the read below finds the new items.
                            if (!ReportCacheClient.Instance.GetReportForTask(designPointName, tasklocal.Container.Name).IsEmpty() ||
                                (updateActiveDP && UpdateReportInformationOnTask(tasklocal)))
                            {
                                var taskSection = new ReportSection(taskAnchor.DisplayText);
                                foreach (var reportItem in ReportCacheClient.Instance.GetReportForTask(designPointName, tasklocal.Container.Name))
                                {
                                    taskSection.AddChild(reportItem);
                                }

                                simulationProcessSection.AddChild(taskSection);
                            }
                        }
                    }
                }

                // Processes that produced no task sections are not added to the root section.
                if (simulationProcessSection.GetChildCount() != 0)
                {
                    rootSection.AddChild(simulationProcessSection);
                }
            }

            return report;
        }


        /// <summary>
        /// A null or empty path writes nothing. The XML is written as UTF-16 (Encoding.Unicode),
        /// and any write failure is rethrown as a UserReadableFailureException that carries the
        /// original exception's message.
        /// </summary>
        public virtual void WriteTaskLevelReport(string filePath, Report report)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            string reportXml = report.GenerateReportXml();
            try
            {
                File.WriteAllText(filePath, reportXml, System.Text.Encoding.Unicode);
            }
            catch (Exception exception)
            {
                throw new UserReadableFailureException(Message.Format(
                    "An error occurred while writing the project report:  " + exception.Message));
            }
        }

        /// <summary>
        /// Clears the task level report for the specified task.
        /// </summary>
        /// <param name="task">A retained task.</param>
        public virtual void ClearReportForTask(Task task)
        {
            var activeDesignPoint = _parameterManagerAdapterForUnlockedStudy.GetActiveDesignPoint(
                CurrentContext.AsQueryContext);

            // Nothing is cleared unless the task has an anchor and there is an active design point
            // with a non-empty name.
            if (task.Anchor != null && activeDesignPoint != null && !string.IsNullOrEmpty(activeDesignPoint.Name))
            {
                ReportCacheClient.Instance.ClearReportForTask(activeDesignPoint.Name, task.Container.Name);
            }
        }

        /// <summary>
        /// Removes the task's entries under every design point, keyed only by container name;
        /// TaskLifetimeManagement.DeleteTask calls this when a task is deleted.
        /// </summary>
        public virtual void ClearReportForTaskOnAllDesignPoints(Task task)
        {
            ReportCacheClient.Instance.ClearReportForTaskInAllDesignPoints(task.Container.Name);
        }

        /// <summary>
        /// Clears all task level report for the current active design point.
        /// </summary>
        public virtual void ResetReports()
        {
            var activeDesignPoint = _parameterManagerAdapterForUnlockedStudy.GetActiveDesignPoint(
                CurrentContext.AsQueryContext);

            // Only the active design point's entries are reset; ClearReport drops the whole cache.
            if (activeDesignPoint == null || string.IsNullOrEmpty(activeDesignPoint.Name))
            {
                return;
            }

            ReportCacheClient.Instance.ResetCache(activeDesignPoint.Name);
        }

        /// <summary>
        /// Updates the report information on task. Returns true if the updated report contains one or more entries
        /// </summary>
        /// <param name="task">The task to add to the report.</param>
        public virtual bool UpdateReportInformationOnTask(Task task)
        {
            // Every early return below leaves the cache unchanged and reports false. That covers
            // an active design point that is missing or not retained, an anchor that is not a
            // UserObject, and no metadata for the anchor type.
            var activeDesignPoint = _parameterManagerAdapterForUnlockedStudy.GetActiveDesignPoint(
                CurrentContext.AsQueryContext);

            //We only allow updating reports for retained design points for python report query. For reports requested via context menu, we would need the active design point
            if (activeDesignPoint == null || !_parameterManagerAdapterForUnlockedStudy.IsDesignPointRetained(activeDesignPoint))
            {
                return false;
            }

            if (!task.Anchor.TryBind<UserObject>(out var anchor))
            {
                return false;
            }

            // The first metadata whose AnchorObjectType equals the anchor's TypeString supplies
            // the reporting methods that are run below.
            var metadata = TaskRepository.Instance.Items.FirstOrDefault(x => x.AnchorObjectType == anchor.TypeString);
            if (metadata == null)
            {
                return false;
            }

            var reportItems = new List<ReportItem>();
            foreach (var reportingMethod in metadata.ReportingMethods)
            {
                List<ReportItem> itemsToAdd;
                try
                {
                    // Each reporting method receives the anchor. Null items, tables without rows,
                    // sections without children and items with empty text are filtered out before
                    // the rest are collected.
                    itemsToAdd = reportingMethod(anchor).Where(x => !IsReportItemEmpty(x)).ToList();
                }
                catch (Exception)
                {
                    // A throwing reporting method does not abort the update. An error state
                    // message naming the anchor is added to the anchor's state, under a read lock
                    // if necessary, and the remaining methods still run.
                    using (anchor.GetDataReference().Container.TakeReadLockIfNecessary())
                    {
                        var stateInformation = new StateInformation(anchor.GetState());
                        stateInformation.AddStateMessage(new StateMessage(
                            Message.Format("Report information could not be retrieved for {0}.", anchor.DisplayText),
                            StateMessageLevel.Error));
                        anchor.SetState(stateInformation);
                    }
                    continue;
                }

                reportItems.AddRange(itemsToAdd);
            }

            // An empty result also clears the cached entry, so an earlier report for this task and
            // design point does not remain.
            if (reportItems.IsEmpty<ReportItem>())
            {
                ReportCacheClient.Instance.ClearReportForTask(activeDesignPoint.Name, task.Container.Name);
                return false;
            }

            ReportCacheClient.Instance.SetReportForTask(activeDesignPoint.Name, task.Container.Name, reportItems);
            return true;
        }

        /// <summary>
        /// Clears the project level report.
        /// </summary>
        public virtual void ClearReport()
        {
            // Drops every cached entry for all design points and tasks.
            ReportCacheClient.Instance.ClearCache();
        }

        /// <summary>
        /// Null counts as empty; report item types other than table, section and text are always
        /// kept.
        /// </summary>
        private bool IsReportItemEmpty(ReportItem item)
        {
            if (item == null)
            {
                return true;
            }

            if (item is ReportTable table)
            {
                return table.GetRowCount() == 0;
            }

            if (item is ReportSection section)
            {
                return section.GetChildCount() == 0;
            }

            if (item is ReportText text)
            {
                return text.GetText().IsEmpty();
            }

            return false;
        }

        /// <summary>
        /// Uses the first schematic component found for the task's container; GetTaskLevelReport
        /// compares its display state with ActiveUpToDate.
        /// </summary>
        private ComponentState GetComponentDisplayStateForTask(DataContainerReference containerReferenceForTask)
        {
            var componentReferenceForTask = _projectSchematicQueryAdapter.GetComponentsForContainer(containerReferenceForTask).FirstOrDefault();
            return _projectSchematicQueryAdapter.GetComponentDisplayState(componentReferenceForTask);
        }

        /// <summary>
        /// Set once in a constructor; supplies the active design point and the retained check used
        /// by most methods here.
        /// </summary>
        private readonly ParameterManagerAdapterForUnlockedStudy
            _parameterManagerAdapterForUnlockedStudy;

        /// <summary>
        /// Set once in a constructor; maps task containers to schematic components and reads their
        /// display state.
        /// </summary>
        private readonly ProjectSchematicQueryAdapter _projectSchematicQueryAdapter;
    }
}

/*
 * Tests the task-level report generator on a study where an Import task feeds a Mesh task, both
 * reporting through Items, which counts its calls in _calls. Each test first clears the shared
 * report cache, then registers a design-point adapter and a new generator in the resolver. The
 * tests check the layout of sections by process and task, the order of grouped tasks, reuse of
 * cached reports for up-to-date tasks, switching design points, handling of reporting failures,
 * writing the XML, clearing the cache and the report folder path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.ProjectReporting;
using Melmedex.ReportUtility.Interop;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.FrameworkAdapters;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.IoC.AimDependencyResolver;
using Melmedex.Study.Tasks.ProjectSchematicIntegration;
using Xunit;

namespace Melmedex.Study.Tasks.Logic.Tests
{
    public class ReportGeneratorTests
    {
        private readonly TestStudy _study = new TestStudy();
        private readonly ParameterManagerAdapterForUnlockedStudy _designPoints = new ParameterManagerAdapterForUnlockedStudy();
        private readonly ReportGenerator _generator;
        private readonly TaskDataContainer _import;
        private readonly TaskDataContainer _mesh;
        /// <summary>
        /// Number of times Items ran, so the number of anchors reported afresh rather than taken
        /// from the cache.
        /// </summary>
        private int _calls;

        public ReportGeneratorTests()
        {
            // The cache is reached through a static Instance, so reports kept by an earlier test
            // would otherwise still be there when this test looks them up.
            ReportCacheClient.Instance.ClearCache();
            Resolver.Register(_designPoints);
            Resolver.Register(new ReportGenerator());
            _generator = Resolver.Resolve<ReportGenerator>();
            // Both task types report through Items, so each anchor that is reported adds one to
            // _calls and gives a one-row table holding its display text.
            _study.Register("Import", "Geometry").ReportingMethods = new Func<UserObject, IEnumerable<ReportItem>>[] { Items };
            _study.Register("Mesh", null, "Geometry").ReportingMethods = new Func<UserObject, IEnumerable<ReportItem>>[] { Items };
            _import = _study.CreateTask("Import");
            _mesh = _study.CreateTask("Mesh");
            // The connection makes Import and Mesh one simulation process, so the root section has
            // one child unless a test adds more.
            TestStudy.Connect(_import, _mesh);
        }

        [Fact]
        public void TaskLevelReportHasASectionPerProcessAndTask()
        {
            // A second Mesh fed by the same Import is expected to make a second process, each one
            // listing Import then Mesh.
            var otherMesh = _study.CreateTask("Mesh");
            TestStudy.Connect(_import, otherMesh);

            var root = _generator.GetTaskLevelReport().GetRootSection();

            Assert.Equal("Study", root.Title);
            Assert.Equal(new[] { "Simulation Process 1", "Simulation Process 2" }, Titles(root));
            foreach (var process in root.Children.Cast<ReportSection>())
            {
                Assert.Equal(new[] { "Import", "Mesh" }, Titles(process));
                // Items returns five entries, yet each task section must hold a single table: the
                // empty table, the empty section, the empty text and the null are expected to be
                // left out.
                Assert.All(process.Children.Cast<ReportSection>(), task => Assert.IsType<ReportTable>(Assert.Single(task.Children)));
            }

            // The new Mesh's report is expected in the cache under DP0, the design point these
            // tests report on unless they change it.
            Assert.Single(ReportCacheClient.Instance.GetReportForTask("DP0", otherMesh.Name));
        }

        [Fact]
        public void TasksUpstreamOfALaterGroupMemberComeBeforeTheGroup()
        {
            var upstream = _study.CreateTask("Import");
            TestStudy.AnchorOf(upstream).DisplayText = "Upstream";
            TestStudy.Connect(upstream, _mesh);
            // The group holds Import and Mesh, but Mesh also takes input from Upstream, which is
            // outside the group; the expected order puts Upstream before both members.
            TestStudy.Group("Meshing", _import, _mesh);

            var process = (ReportSection)Assert.Single(_generator.GetTaskLevelReport().GetRootSection().Children);

            // Section titles follow the anchor's display text, which is why renaming Upstream's
            // anchor changes the title.
            Assert.Equal(new[] { "Upstream", "Import", "Mesh" }, Titles(process));
        }

        /// <summary>
        /// Example: the first report runs Items for both tasks, so _calls is 2. If Import stays
        /// UpToDate, the second report reuses both cached reports and the count stays at 2; if
        /// Import is Stale, Import is reported again and the count becomes 3.
        /// </summary>
        [Theory]
        [InlineData(GeneratedDataState.UpToDate, 2)]
        [InlineData(GeneratedDataState.Stale, 3)]
        public void OnlyTasksNotUpToDateAreReportedAfresh(GeneratedDataState state, int calls)
        {
            TestStudy.SetState(_import, GeneratedDataState.UpToDate);
            TestStudy.SetState(_mesh, GeneratedDataState.UpToDate);
            _generator.GetTaskLevelReport();
            TestStudy.SetState(_import, state);

            _generator.GetTaskLevelReport();

            Assert.Equal(calls, _calls);
        }

        [Fact]
        public void OtherDesignPointsReportWhatIsKeptAndUnretainedOnesAreNotUpdated()
        {
            _generator.GetTaskLevelReport();
            var calls = _calls;
            // DP1 is not in the retained list, so it has no report of its own.
            _designPoints.ActiveDesignPointName = "DP1";

            // For DP1 nothing is reported and nothing is cached, while asking for DP0 by name
            // still gives its cached process; _calls staying the same shows that neither report
            // ran Items.
            Assert.Empty(_generator.GetTaskLevelReport().GetRootSection().Children);
            Assert.Single(_generator.GetTaskLevelReport("DP0").GetRootSection().Children);
            Assert.Equal(calls, _calls);
            Assert.Empty(ReportCacheClient.Instance.GetReportForTask("DP1", _import.Name));
        }

        [Fact]
        public void ReportingFailureMarksTheAnchorAndOthersStillReport()
        {
            // Import's reporting method now throws. Its section is expected to be left out, its
            // anchor gets an error message, and Mesh is still reported.
            TaskRepository.GetTaskMetadata(_import).ReportingMethods = new Func<UserObject, IEnumerable<ReportItem>>[]
            {
                anchor => throw new InvalidOperationException()
            };

            var process = (ReportSection)Assert.Single(_generator.GetTaskLevelReport().GetRootSection().Children);

            Assert.Equal(new[] { "Mesh" }, Titles(process));
            var message = Assert.Single(TestStudy.AnchorOf(_import).GetState().Messages);
            Assert.Equal("Report information could not be retrieved for Import.", message.Text);
            Assert.Equal(StateMessageLevel.Error, message.Level);
        }

        [Fact]
        public void WriteTaskLevelReportWritesTheXml()
        {
            var report = _generator.GetTaskLevelReport();
            var path = Path.Combine(_study.Project.Directory, ReportGenerator.ReportFileName);
            Directory.CreateDirectory(_study.Project.Directory);

            _generator.WriteTaskLevelReport(path, report);
            // Writing with an empty path must not throw, because the test has no handler that
            // would let it pass if this call failed.
            _generator.WriteTaskLevelReport(string.Empty, report);

            Assert.Equal(report.GenerateReportXml(), File.ReadAllText(path));
            var failure = Assert.Throws<UserReadableFailureException>(
                () => _generator.WriteTaskLevelReport(Path.Combine(path, ReportGenerator.ReportFileName), report));
            Assert.StartsWith("An error occurred while writing the project report: ", failure.Message);
        }

        /// <summary>
        /// Both design points are reported for both tasks first, then each case clears a different
        /// set: task clears Import in the active DP0 only, all clears Import in DP0 and DP1, reset
        /// clears every DP0 report but keeps the reports of the retained DP1, and clear removes
        /// everything.
        /// </summary>
        [Theory]
        [InlineData("task", "DP0:Mesh DP1:Import DP1:Mesh")]
        [InlineData("all", "DP0:Mesh DP1:Mesh")]
        [InlineData("reset", "DP1:Import DP1:Mesh")]
        [InlineData("clear", "")]
        public void ClearingForgetsOnlyWhatItSays(string clearing, string kept)
        {
            _designPoints.RetainedDesignPointNames.Add("DP1");
            _designPoints.ActiveDesignPointName = "DP1";
            _generator.GetTaskLevelReport();
            _designPoints.ActiveDesignPointName = "DP0";
            _generator.GetTaskLevelReport();
            var task = TestStudy.TaskOf(_import);

            switch (clearing)
            {
                case "task": _generator.ClearReportForTask(task); break;
                case "all": _generator.ClearReportForTaskOnAllDesignPoints(task); break;
                case "reset": _generator.ResetReports(); break;
                default: _generator.ClearReport(); break;
            }

            var names = new Dictionary<string, TaskDataContainer> { ["Import"] = _import, ["Mesh"] = _mesh };
            // Lists a "DP:Task" entry for each report still cached, design points first, then
            // tasks in the order they were added.
            var left = from dp in new[] { "DP0", "DP1" }
                       from name in names.Keys
                       where ReportCacheClient.Instance.GetReportForTask(dp, names[name].Name).Any()
                       select dp + ":" + name;
            Assert.Equal(kept, string.Join(" ", left));
        }

        [Fact]
        public void ReportDirectoryIsTheContainersAimFolderForTheDesignPoint()
        {
            var context = CurrentContext.AsQueryContext;
            _designPoints.ActiveDesignPointName = "DP2";
            // Expected folder: the project directory, then the design point, then the task
            // container's name, then AIM.
            var folder = Path.Combine(_study.Project.Directory, "DP2", _mesh.Name, "AIM");

            Assert.Equal(folder, ReportGenerator.GetReportDirectory(_designPoints.GetActiveDesignPoint(context), _mesh.ContainerReference, context));
            // The static lookup for a given design point and the instance lookup for the active
            // one must agree.
            Assert.Equal(folder, _generator.GetActiveDesignPointReportDirectory(_mesh.ContainerReference, context));
        }

        /// <summary>
        /// Counts the call and returns one table with the anchor's display text, followed by
        /// entries that have no content: an empty table, an empty section, an empty text and a
        /// null.
        /// </summary>
        private IEnumerable<ReportItem> Items(UserObject anchor)
        {
            _calls++;
            var table = new ReportTable();
            table.AddRow(anchor.DisplayText);
            return new ReportItem[] { table, new ReportTable(), new ReportSection("Empty"), new ReportText(string.Empty), null };
        }

        /// <summary>
        /// Takes every child to be a section; Cast throws if any child is not.
        /// </summary>
        private static IEnumerable<string> Titles(ReportSection section)
        {
            return section.Children.Cast<ReportSection>().Select(child => child.Title);
        }
    }
}

// Stand-in for the Melmedex project reporting: the report cache, report folders and the report tree.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.ReportUtility.Interop;

namespace Melmedex.ProjectReporting
{
    /// <summary>
    /// Keeps report items per design point and task container.
    /// </summary>
    public class ReportCacheClient
    {
        private readonly Dictionary<(string DesignPoint, string Container), List<ReportItem>> _reports =
            new Dictionary<(string DesignPoint, string Container), List<ReportItem>>();

        /// <summary>The cache.</summary>
        public static ReportCacheClient Instance { get; } = new ReportCacheClient();

        /// <summary>The items kept for the container on the design point; empty when none.</summary>
        public IEnumerable<ReportItem> GetReportForTask(string designPointName, string taskContainerName)
        {
            return _reports.TryGetValue((designPointName, taskContainerName), out var items) ? items.ToList() : new List<ReportItem>();
        }

        /// <summary>Keeps the items for the container on the design point.</summary>
        public void SetReportForTask(string designPointName, string taskContainerName, IEnumerable<ReportItem> items)
        {
            _reports[(designPointName, taskContainerName)] = items.ToList();
        }

        /// <summary>Forgets the items of the container on the design point.</summary>
        public void ClearReportForTask(string designPointName, string taskContainerName)
        {
            _reports.Remove((designPointName, taskContainerName));
        }

        /// <summary>Forgets the items of the container on all design points.</summary>
        public void ClearReportForTaskInAllDesignPoints(string taskContainerName)
        {
            foreach (var key in _reports.Keys.Where(key => key.Container == taskContainerName).ToList())
            {
                _reports.Remove(key);
            }
        }

        /// <summary>Forgets the items of the design point.</summary>
        public void ResetCache(string designPointName)
        {
            foreach (var key in _reports.Keys.Where(key => key.DesignPoint == designPointName).ToList())
            {
                _reports.Remove(key);
            }
        }

        /// <summary>Forgets all items.</summary>
        public void ClearCache()
        {
            _reports.Clear();
        }
    }
}

namespace Melmedex.ProjectReporting.Queries
{
    /// <summary>
    /// Finds the report folder of a container for a design point, under the project's folder.
    /// </summary>
    public class GetContainerReportDirectoryQuery
    {
        private DataReference _designPoint;
        private DataContainerReference _container;
        private string _addinDirectoryName;

        /// <summary>Starts a query.</summary>
        public static GetContainerReportDirectoryQuery Create()
        {
            return new GetContainerReportDirectoryQuery();
        }

        /// <summary>Sets the design point.</summary>
        public GetContainerReportDirectoryQuery SetDesignPoint(DataReference designPoint)
        {
            _designPoint = designPoint;
            return this;
        }

        /// <summary>Sets the container.</summary>
        public GetContainerReportDirectoryQuery SetContainer(DataContainerReference container)
        {
            _container = container;
            return this;
        }

        /// <summary>Sets the add-in's folder name.</summary>
        public GetContainerReportDirectoryQuery SetAddinDirectoryName(string name)
        {
            _addinDirectoryName = name;
            return this;
        }

        /// <summary>The folder: project folder, design point, container, add-in folder.</summary>
        public string InvokeAndWait(IQueryContext context)
        {
            return Path.Combine(context.Project.Directory, _designPoint.Name, _container.Name, _addinDirectoryName);
        }
    }
}

namespace Melmedex.ReportUtility.Interop
{
    /// <summary>
    /// A report: a titled tree of sections, tables and texts.
    /// </summary>
    public class Report
    {
        private readonly ReportSection _rootSection;

        /// <summary>An untitled, empty report.</summary>
        public Report()
            : this(string.Empty)
        {
        }

        /// <summary>An empty report with the given title.</summary>
        public Report(string title)
        {
            _rootSection = new ReportSection(title);
        }

        /// <summary>The root section.</summary>
        public ReportSection GetRootSection()
        {
            return _rootSection;
        }

        /// <summary>The report as XML text.</summary>
        public string GenerateReportXml()
        {
            return new XDocument(new XElement("Report", _rootSection.ToXml())).ToString();
        }
    }

    /// <summary>
    /// An item of a report.
    /// </summary>
    public abstract class ReportItem
    {
        internal abstract XElement ToXml();
    }

    /// <summary>
    /// A titled section of report items.
    /// </summary>
    public class ReportSection : ReportItem
    {
        private readonly List<ReportItem> _children = new List<ReportItem>();

        /// <summary>An empty section with the given title.</summary>
        public ReportSection(string title)
        {
            Title = title;
        }

        /// <summary>The title.</summary>
        public string Title { get; }

        /// <summary>The items of the section.</summary>
        public IEnumerable<ReportItem> Children => _children;

        /// <summary>Adds an item.</summary>
        public void AddChild(ReportItem child)
        {
            _children.Add(child);
        }

        /// <summary>The number of items.</summary>
        public int GetChildCount()
        {
            return _children.Count;
        }

        internal override XElement ToXml()
        {
            return new XElement("Section", new XAttribute("Title", Title), _children.Select(child => child.ToXml()));
        }
    }

    /// <summary>
    /// A table of text cells.
    /// </summary>
    public class ReportTable : ReportItem
    {
        private readonly List<string[]> _rows = new List<string[]>();

        /// <summary>Adds a row.</summary>
        public void AddRow(params string[] cells)
        {
            _rows.Add(cells);
        }

        /// <summary>The number of rows.</summary>
        public int GetRowCount()
        {
            return _rows.Count;
        }

        internal override XElement ToXml()
        {
            return new XElement("Table", _rows.Select(row => new XElement("Row", row.Select(cell => new XElement("Cell", cell)))));
        }
    }

    /// <summary>
    /// A text of a report.
    /// </summary>
    public class ReportText : ReportItem
    {
        private readonly string _text;

        /// <summary>Wraps the given text.</summary>
        public ReportText(string text)
        {
            _text = text;
        }

        /// <summary>The text.</summary>
        public string GetText()
        {
            return _text;
        }

        internal override XElement ToXml()
        {
            return new XElement("Text", _text);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// The objects that a task hands downstream.
    /// </summary>
    public class TaskOutput : DataObject
    {
        /// <summary>The output entries.</summary>
        public ICollection<OutputObjectData> OutputObjects { get; } = new List<OutputObjectData>();

        /// <summary>The output objects.</summary>
        public IEnumerable<UserObject> AllOutputObjects => OutputObjects.Select(data => data.OutputObject).ToList();

        /// <summary>
        /// Adds the object to the output.
        /// </summary>
        public void AddOutputObject(UserObject outputObject)
        {
            OutputObjects.Add(new OutputObjectData(outputObject));
        }
    }
}

using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// An entry of a task's output.
    /// </summary>
    public class OutputObjectData
    {
        /// <summary>
        /// Creates the entry for the object.
        /// </summary>
        public OutputObjectData(UserObject outputObject)
        {
            OutputObject = outputObject;
        }

        /// <summary>The output object.</summary>
        public UserObject OutputObject { get; }
    }
}

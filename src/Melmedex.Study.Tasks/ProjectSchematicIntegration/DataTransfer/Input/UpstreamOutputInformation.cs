using Melmedex.Core.DataModel;

namespace Melmedex.Study.Tasks.ProjectSchematicIntegration.DataTransfer.Input
{
    /// <summary>
    /// An upstream output that a task no longer receives.
    /// </summary>
    public class UpstreamOutputInformation
    {
        /// <summary>
        /// Describes the removed output.
        /// </summary>
        public UpstreamOutputInformation(DataReference upstreamOutput)
        {
            UpstreamOutput = upstreamOutput;
        }

        /// <summary>The removed output.</summary>
        public DataReference UpstreamOutput { get; }
    }
}

namespace Melmedex.Study.Tasks.Groups
{
    /// <summary>
    /// A connection between two task types.
    /// </summary>
    public class TaskConnection
    {
        /// <summary>The upstream task type.</summary>
        public string UpstreamTaskIdentifier { get; set; }

        /// <summary>The downstream task type.</summary>
        public string DownstreamTaskIdentifier { get; set; }
    }
}

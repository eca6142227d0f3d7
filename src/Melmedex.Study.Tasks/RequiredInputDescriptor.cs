namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// Describes an input.
    /// </summary>
    public class RequiredInputDescriptor
    {
        /// <summary>The type of the data taken.</summary>
        public string Type { get; set; }
    }
}

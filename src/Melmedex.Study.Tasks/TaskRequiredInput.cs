namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// An input that a task takes.
    /// </summary>
    public class TaskRequiredInput
    {
        /// <summary>What the input is.</summary>
        public RequiredInputDescriptor RequiredInput { get; set; }

        /// <summary>The feature that gates the input, if any.</summary>
        public string Feature { get; set; }
    }
}

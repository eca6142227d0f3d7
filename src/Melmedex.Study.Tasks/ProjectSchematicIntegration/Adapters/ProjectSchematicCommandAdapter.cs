namespace Melmedex.Study.Tasks.ProjectSchematicIntegration.Adapters
{
    /// <summary>
    /// Commands of the project schematic, handed on to the operations on tasks.
    /// </summary>
    public class ProjectSchematicCommandAdapter
    {
    }
}

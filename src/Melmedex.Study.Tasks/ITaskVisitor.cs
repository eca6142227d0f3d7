namespace Melmedex.Study.Tasks
{
    /// <summary>
    /// Visits tasks of a graph.
    /// </summary>
    public interface ITaskVisitor
    {
        /// <summary>Whether the task is one the visitor looks for.</summary>
        bool IsMatch(Task task);

        /// <summary>Whether to stop after a task with the given match.</summary>
        bool StopTraversal(bool isMatch);
    }
}

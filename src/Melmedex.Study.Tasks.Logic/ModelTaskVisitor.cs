/*
 * Matches tasks whose TaskType is "Import" or "Geometry Modeling", and asks traversal to stop at
 * the first match.
 */
namespace Melmedex.Study.Tasks.Logic
{
    public class ModelTaskVisitor : ITaskVisitor
    {
        public bool IsMatch(Task task)
        {
            return task.TaskType.Equals("Import") || task.TaskType.Equals("Geometry Modeling");
        }

        public bool StopTraversal(bool isMatch)
        {
            return isMatch;
        }
    }
}

/*
 * Checks that ModelTaskVisitor counts Import and Geometry Modeling tasks as model tasks but not
 * Physics Definition, and that it asks to stop traversal exactly when a task matches.
 */
using Xunit;

namespace Melmedex.Study.Tasks.Logic.Tests
{
    public class ModelTaskVisitorTests
    {
        [Theory]
        [InlineData("Import", true)]
        [InlineData("Geometry Modeling", true)]
        [InlineData("Physics Definition", false)]
        public void MatchesModelTasksAndStopsAtAMatch(string taskType, bool isModelTask)
        {
            var visitor = new ModelTaskVisitor();
            var isMatch = visitor.IsMatch(new Task(null, null, taskType));

            Assert.Equal(isModelTask, isMatch);
            Assert.Equal(isModelTask, visitor.StopTraversal(isMatch));
        }
    }
}

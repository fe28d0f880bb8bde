// Stand-in for the Il2Cpp runtime's System.Threading.Tasks.Task, which no registry here serves:
// the game's task as the plugin sees it, over a .NET task.
namespace Il2CppSystem.Threading.Tasks
{
    public sealed class Task
    {
        readonly System.Threading.Tasks.Task task;

        public Task(System.Threading.Tasks.Task task) => this.task = task;

        public bool IsCompleted => task.IsCompleted;
        public bool IsFaulted => task.IsFaulted;
        public System.AggregateException Exception => task.Exception;
    }
}

namespace DalviVia
{
    /// <summary>
    /// A task this server may claim, with the way its model has to be opened.
    /// </summary>
    internal class TaskAndOpenOptions
    {
        private readonly Clarity.DistributedTasks.Task _task;
        private readonly OpenModelOption _openModelOption;

        public TaskAndOpenOptions(Clarity.DistributedTasks.Task task, OpenModelOption openModelOption)
        {
            _task = task;
            _openModelOption = openModelOption;
        }

        public Clarity.DistributedTasks.Task GetTask()
        {
            return _task;
        }

        public OpenModelOption GetOpenModelOption()
        {
            return _openModelOption;
        }
    }
}

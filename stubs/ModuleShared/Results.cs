// Stand-in for AMP's SDK (ModuleShared): action results, running tasks and the task manager.
namespace ModuleShared
{
    public class ActionResult
    {
        public ActionResult()
        {
        }

        public ActionResult(bool status, string? reason = null)
        {
            Status = status;
            Reason = reason;
        }

        public bool Status { get; set; }
        public string? Reason { get; set; }

        public static ActionResult Success => new(true);
        public static ActionResult FailureReason(string reason) => new(false, reason);
        public static ActionResult AccessDenied => new(false, "Access denied.");
        public static ActionResult AccessDeniedReason(string reason) => new(false, reason);

        public static implicit operator ActionResult(bool status) => new(status);
        public static implicit operator ActionResult(Exception ex) => new(false, ex.Message);
        public static bool operator !(ActionResult result) => !result.Status;
        public static bool operator true(ActionResult result) => result.Status;
        public static bool operator false(ActionResult result) => !result.Status;
    }

    public class ActionResult<T> : ActionResult
    {
        public ActionResult()
        {
        }

        public ActionResult(T result) : base(true)
        {
            Result = result;
        }

        public T? Result { get; set; }

        public static new ActionResult<T> Success(T result) => new(result);
        public static new ActionResult<T> FailureReason(string reason) => new() { Status = false, Reason = reason };

        public static implicit operator ActionResult<T>(T result) => new(result);
    }

    public enum TaskState
    {
        Running,
        Completed,
        Cancelled,
        Crashed
    }

    // A long-running operation: its Status is true while running and after completing.
    public class RunningTask : ActionResult
    {
        private readonly TaskCompletionSource<TaskState> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private float progress;

        public RunningTask(IRunningTasksManager? manager, string name = "", string description = "") : base(true)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsIndeterminate { get; set; }
        public TaskState State { get; private set; } = TaskState.Running;

        public float ProgressPercent
        {
            get => progress;
            set
            {
                progress = value;
                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs>? ProgressChanged;
        public event EventHandler<EventArgs>? OnCancel;
        public event EventHandler<EventArgs>? Ended;

        // Ends the task once; later calls are ignored.
        public void End(TaskState state, string? reason = null)
        {
            lock (done)
            {
                if (State != TaskState.Running)
                    return;
                State = state;
                Status = state == TaskState.Completed;
                Reason = reason;
            }
            Ended?.Invoke(this, EventArgs.Empty);
            done.TrySetResult(state);
        }

        // Runs the work in the background; ends the task as Completed, or Crashed when the work throws.
        public RunningTask RunAsync(Func<RunningTask, Task> work)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await work(this);
                    End(TaskState.Completed);
                }
                catch (Exception ex)
                {
                    End(TaskState.Crashed, ex.Message);
                }
            });
            return this;
        }

        public Task<TaskState> WaitForCompletionAsync() => done.Task;

        public void Cancel() => OnCancel?.Invoke(this, EventArgs.Empty);
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name, string description);
    }

    // Keeps every task it creates.
    public class RunningTasksManager : IRunningTasksManager
    {
        private readonly List<RunningTask> tasks = new();

        public IReadOnlyList<RunningTask> Tasks
        {
            get
            {
                lock (tasks)
                {
                    return tasks.ToList();
                }
            }
        }

        public RunningTask CreateTask(string name, string description)
        {
            var task = new RunningTask(this, name, description);
            lock (tasks)
            {
                tasks.Add(task);
            }
            return task;
        }
    }
}

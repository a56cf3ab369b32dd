// Stand-in for the product's framework (Welririx.Core.BatchManager): a generator with a pool of worker
// threads, context tasks and generation contexts; only the members that the journal run calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Core.Security;

namespace Welririx.Core.BatchManager
{
    /// <summary>
    /// Names the task that a worker has just invoked.
    /// </summary>
    public class WorkerEventArgs : EventArgs
    {
        public WorkerEventArgs(IBatchTask task)
        {
            Task = task;
        }

        public IBatchTask Task { get; }
    }
}

namespace Welririx.Core.BatchManager.BatchTasks
{
    /// <summary>
    /// A unit of work that a worker invokes.
    /// </summary>
    public interface IBatchTask
    {
        void Invoke();

        Result LastInvocationResult { get; }
    }

    /// <summary>
    /// A task that works on a generation context.
    /// </summary>
    public abstract class WelririxContextTask : IBatchTask
    {
        protected WelririxContextTask() { }

        protected WelririxContextTask(object context)
        {
            Context = context;
        }

        public object Context { get; set; }

        /// <summary>
        /// Set when the user cancels the batch process.
        /// </summary>
        public bool IsHalting { get; set; }

        public Result LastInvocationResult { get; set; } = Result.Success;

        public abstract void Invoke();
    }
}

namespace Welririx.Core.BatchManager.Generation.States
{
    /// <summary>
    /// The stage of a generator that asks for tasks.
    /// </summary>
    public enum GeneratorStage
    {
        Generating = 0,
    }
}

namespace Welririx.Core.BatchManager.Generation.Context
{
    /// <summary>
    /// The data that a generator's tasks share; each task gets a copy made through DeepClone.
    /// </summary>
    public abstract class DefaultGenerationContext<T> where T : DefaultGenerationContext<T>
    {
        protected DefaultGenerationContext(IAccessUser user)
        {
            User = user;
        }

        /// <summary>
        /// A context for the current user.
        /// </summary>
        protected DefaultGenerationContext() : this(UserSecurityService.CurrentUser) { }

        public IAccessUser User { get; }

        protected virtual void DeepClone(T clone) { }

        internal T Clone()
        {
            var clone = (T)MemberwiseClone();
            DeepClone(clone);
            return clone;
        }
    }
}

namespace Welririx.Core.BatchManager.Generation
{
    /// <summary>
    /// Runs a pool of worker threads: each asks GetTasksToEnqueue for tasks, one worker at a time,
    /// invokes them and raises OnAfterTaskInvoked; a worker that gets no task ends.
    /// </summary>
    public abstract class WelririxGenerator<TContext> where TContext : DefaultGenerationContext<TContext>
    {
        #region Fields

        private readonly short _numberOfWorkers;
        private readonly object _enqueueSync = new object();
        private readonly object _resultSync = new object();
        private Result _lastInvocationResult = Result.Success;

        #endregion

        protected WelririxGenerator(short numberOfWorkers)
        {
            _numberOfWorkers = numberOfWorkers;
        }

        #region Properties

        public TContext DefaultContext { get; set; }

        /// <summary>
        /// Whether workers run in parallel, so that each needs its own copies.
        /// </summary>
        public bool RequiresCloning => _numberOfWorkers > 1;

        /// <summary>
        /// Failed once any task or its handling has failed.
        /// </summary>
        public Result LastInvocationResult
        {
            get
            {
                lock (_resultSync)
                {
                    return _lastInvocationResult;
                }
            }
        }

        #endregion

        #region Methods

        protected TContext CreateContext() => DefaultContext.Clone();

        protected abstract List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage);

        protected virtual void OnAfterTaskInvoked(object source, WorkerEventArgs e) { }

        /// <summary>
        /// Returns when every worker has ended.
        /// </summary>
        public virtual void Generate()
        {
            var workers = Enumerable.Range(0, _numberOfWorkers).Select(i => new Thread(Work)).ToList();
            workers.ForEach(w => w.Start());
            workers.ForEach(w => w.Join());
        }

        private void Work()
        {
            while (true)
            {
                List<IBatchTask> tasks;
                lock (_enqueueSync)
                {
                    tasks = GetTasksToEnqueue(GeneratorStage.Generating);
                }
                if (tasks == null || tasks.Count == 0)
                {
                    return;
                }
                foreach (var task in tasks)
                {
                    try
                    {
                        task.Invoke();
                        AddFailure(task.LastInvocationResult);
                        OnAfterTaskInvoked(this, new WorkerEventArgs(task));
                    }
                    catch (Exception ex)
                    {
                        AddFailure(new Result(this, 0L, ResultSeverity.Error, ex));
                    }
                }
            }
        }

        private void AddFailure(Result result)
        {
            if (result.HasFailed)
            {
                lock (_resultSync)
                {
                    _lastInvocationResult += result;
                }
            }
        }

        #endregion
    }
}

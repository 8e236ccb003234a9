/*
 * Runs IDispatcherThreadHandler jobs on a pool of background threads. Handle queues a job under
 * one lock, and on first use Startup creates the workers, WorkerCount of them or one per processor
 * when that is 0. An idle worker is then moved from waitings to workings and woken. A worker
 * drains the queue through RequestWorkload, and when it finds the queue empty it moves itself back
 * to waitings inside the same lock, so any job queued meanwhile is either dequeued by it or wakes
 * another idle worker. Initialize must precede Handle, and after Cleanup the pool needs Initialize
 * again.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

// multi-thead
namespace Melvezo
{
    public class DispatcherThreadPool
    {
        public const int CLEANUP_WAIT_MS = 100;
        private const int WORKLOAD_WARNING_COUNT = 10;

        private bool isInitialized;
        private bool isStarted;
        private bool isCleaningUp;
        private object lockObj = new object();

        public DispatcherThreadPool()
        {
            WorkerCount = 0; // specify 0 to use cpu count
        }

        public int WorkerCount { get; private set; }

        public void Initialize()
        {
            isInitialized = true;
            ExecutionContextEx.SuppressFlow();
        }

        public void Cleanup(int waitTime = CLEANUP_WAIT_MS)
        {
            if(!isInitialized)
            {
                Debug.LogError("DispatcherThreadPool.Cleanup(): Not initialized");
                return;
            }

            int workloadCount, workingCount;
            lock(lockObj)
            {
                if(!isStarted)
                {
                    isInitialized = false;
                    return;
                }

                // While isCleaningUp is set, Handle rejects new jobs, so the counts read here can
                // only fall during the wait.
                isCleaningUp = true;
                workloadCount = this.workLoads.Count;
                workingCount = this.workings.Count;
            }

            // The sleep happens outside the lock so workers can keep dequeuing; a negative wait is
            // clamped to 0, and with nothing queued or running there is no wait at all.
            if(workloadCount > 0 || workingCount > 0)
                Thread.Sleep(System.Math.Max(0, waitTime));

            lock(lockObj)
            {
                var workLoadCount = this.workLoads.Count;
                if(workLoadCount > 0)
                {
                    // Jobs still queued after the wait are dropped and never run.
                    Debug.LogWarning("DispatcherThreadPool.Cleanup(): Workload dropped: " + workLoadCount);
                    this.workLoads.Clear();
                }

                // Idle and busy workers are both told to exit; a busy one finishes its current job
                // first, and the next Startup creates new workers.
                for(int i = 0; i < this.waitings.Count; i++) {
                    this.waitings[i].CommandExit();
                }
                this.waitings.Clear();

                for(int i = 0; i < this.workings.Count; i++) {
                    this.workings[i].Abort();
                }
                this.workings.Clear();

                isCleaningUp = false;
                isStarted = false;
                isInitialized = false;
            }
        }

        public void Handle(IDispatcherThreadHandler handler, object msg)
        {
            var workload = new WorkLoad();
            workload.Handler = handler;
            workload.Argument = msg;

            int workLoadCount;
            lock(lockObj)
            {
                if(!isInitialized) {
                    Debug.LogError("DispatcherThreadPool.Handle(): Not initialized: " + msg.GetType().FullName);
                    return;
                }

                if(isCleaningUp)
                {
                    Debug.LogError("DispatcherThreadPool.Handle(): Invoked while cleaning up: " + msg.GetType().FullName);
                    return;
                }

                Startup();

                this.workLoads.Enqueue(workload);
                workLoadCount = this.workLoads.Count;

                // Only one worker is woken per job; busy workers pick up further jobs themselves
                // in their RequestWorkload loop. If Set comes after a worker has parked itself but
                // before it waits, the AutoResetEvent stays signalled and its next WaitOne returns
                // at once.
                if(this.waitings.Count > 0)
                {
                    Worker worker = this.waitings.RemoveLast();
                    this.workings.Add(worker);
                    worker.CommandWork();
                }
            }

            // Counted after the enqueue and logged outside the lock; for example, the tenth
            // pending job triggers the warning.
            if(workLoadCount >= WORKLOAD_WARNING_COUNT)
                Debug.LogWarning("DispatcherThreadPool.Handle(): Too many workload left: " + workLoadCount);
        }

        public void SetWorkerCount(int count)
        {
            if(isStarted)
            {
                Debug.LogWarning("DispatcherThreadPool.SetWorkerCount(): Should be called before Handle()");
                return;
            }
            WorkerCount = count;
        }

        private void Startup()
        {
            if(isStarted)
                return;

            // For example, WorkerCount 0 on an 8-processor machine gives 8 workers with ids 0 to
            // 7, all starting idle in waitings.
            int count = (WorkerCount == 0) ? SystemInfo.processorCount : WorkerCount;
            for(int i = 0; i < count; i++) {
                this.waitings.Add(new Worker(i, this));
            }

            isStarted = true;
        }


        private class WorkLoad
        {
            public IDispatcherThreadHandler Handler;
            public object Argument;
        }

        private Queue<WorkLoad> workLoads = new Queue<WorkLoad>();
        private List<Worker> waitings = new List<Worker>();
        private List<Worker> workings = new List<Worker>();

        private WorkLoad RequestWorkload(Worker worker)
        {
            lock(lockObj)
            {
                // Returning null also parks the worker in waitings, so Handle can wake it for the
                // next job.
                if(this.workLoads.Count > 0)
                    return this.workLoads.Dequeue();

                this.workings.Remove(worker);
                this.waitings.Add(worker);
            }
            return null;
        }

        // A thread consumes a workLoad
        private class Worker
        {
            public int Id;
            private DispatcherThreadPool pool;
            private AutoResetEvent autoEvent;
            private Thread thread;
            private bool commandExit;

            public Worker(int id, DispatcherThreadPool pool_)
            {
                this.Id = id;
                this.pool = pool_;
                this.autoEvent = new AutoResetEvent(false);
                this.thread = new Thread(Main);
                this.thread.Name = "Dispatcher Thread Pool";
                this.thread.IsBackground = true;
                this.thread.Start();
            }

            public void CommandWork()
            {
                this.autoEvent.Set();
            }

            public void CommandExit()
            {
                this.commandExit = true;
                this.autoEvent.Set();
            }

            public void Abort()
            {
                // Thread.Abort throws on .NET: the worker is told to exit and ends after its
                // current job; being a background thread it never keeps the process alive.
                this.commandExit = true;
                this.autoEvent.Set();
            }

            private void Main()
            {
                // Each wake-up either exits on commandExit or drains jobs until the queue is
                // empty; commandExit is checked again between jobs.
                while(this.autoEvent.WaitOne())
                {
                    if(this.commandExit)
                        break;

                    while(!this.commandExit) {
                        WorkLoad workload =  this.pool.RequestWorkload(this);
                        if(workload == null)
                            break;
                        Process(workload);
                    }
                }
                this.autoEvent.Close();
            }

            private void Process(WorkLoad workload)
            {
                try
                {
                    workload.Handler.Handle(workload.Argument);
                }
                catch(System.Exception e)
                {
                    // Exceptions from a job are logged and swallowed, so one failing job does not
                    // end the worker thread.
                    Debug.LogException(e);
                }
            }
        }
    }
}

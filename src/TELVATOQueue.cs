using System;
using System.Collections.Concurrent;

using System.Threading;
using System.Threading.Tasks;

using Windows.Foundation;
using Windows.System.Threading;

namespace TELVATO
{
    // A queue that has a companion thread that feeds commands to the worker
    // and then queues them up for where they need to go next.
    internal class TELVATOQueue
    {
        async public void Start()
        {
            try
            {
                await Windows.System.Threading.ThreadPool.RunAsync(RunWorkItem).AsTask().ConfigureAwait(false);
            }
            catch(Exception /*e*/)
            {
                // Start should not die, thread should die if RunAsync throws.
            }
        }

        internal event TELVATOWorkerCommand PublishQueued;
        internal event TELVATOWorkerCommand PublishStarted;
        internal event TELVATOWorkerCommand PublishCompleted;
        internal event TELVATOWorkerCommand PublishFailed;

        internal TELVATOQueue(IXWSWorker worker)
        {
            mCondition = new object();
            mQueue = new ConcurrentQueue<TELVATOCommand>();
            mCurrent = null;
            mWorker = worker;
            mOutput = null;
            
            this.Loud = false;
        }

        internal bool Loud {get; set;}

        public delegate void TELVATOWorkerCommand(TELVATOCommand command);
        public interface IXWSWorker
        {
            event TELVATOWorkerCommand WorkQueued;
            event TELVATOWorkerCommand WorkStarted;
            event TELVATOWorkerCommand WorkCompleted;
            event TELVATOWorkerCommand WorkFailed;
            event TELVATOWorkerCommand WorkCanceled;

            Task<bool> ProcessAsync(TELVATOCommand command);
        }

        /// <summary>
        /// The enqueue and pulse happen under the queue lock so Cancel and IsQueued never scan
        /// mid-insert.
        /// </summary>
        internal void Enqueue(TELVATOCommand command)
        {
            lock (this)
            {
                mQueue.Enqueue(command);
                lock (mCondition)
                {
                    Monitor.Pulse(mCondition);
                }
            }
        }

        /// <summary>
        /// Cancellation only marks commands; queued ones are skipped at dequeue and the running one
        /// stops at its next cancellation check.
        /// </summary>
        internal void Cancel(TELVATODocument document)
        {
            lock (this)
            {
                foreach (TELVATOCommand command in mQueue)
                {
                    if (command.Document.Equals(document))
                        command.Cancel();
                }

                if (mCurrent != null && mCurrent.Document.Equals(document))
                    mCurrent.Cancel();
            }
        }
        
        internal void Wake()
        {
            lock (mCondition)
            {
                Monitor.Pulse(mCondition);
            }
        }

        internal bool IsQueued(TELVATODocument document)
        {
            lock (this)
            {
                foreach (TELVATOCommand command in mQueue) {
                    if (command.Document.Equals(document)) return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Without an output queue, successful commands stop here.
        /// </summary>
        internal void SetOutputQueue(TELVATOQueue output)
        {
            mOutput = output;
        }

        private async Task RunAsync()
        {
            
            while (true)
            {
                TELVATOCommand command;

                try
                {
                    // The loop re-checks emptiness after every wake, since Wake and the requeue
                    // pause can pulse while nothing new is queued. It checks under the condition
                    // lock, which Enqueue takes to pulse, so a command queued in between is seen.
                    lock (mCondition)
                    {
                        while (mQueue.IsEmpty)
                        {
                            Monitor.Wait(mCondition);
                        }
                    }

                    // Only this loop dequeues, but a failed TryDequeue just restarts the wait
                    // rather than assuming an item is there.
                    if (!mQueue.TryDequeue(out mCurrent)) continue;
                    // Commands cancelled while waiting are dropped here without reaching the
                    // worker or the next queue.
                    if (mCurrent.Cancelled) continue;

                    command = mCurrent;

                    // In loud mode every document still waiting behind the current one is told it
                    // is waiting.
                    if (Loud)
                    {
                        if (!mQueue.IsEmpty)
                        {
                            foreach (TELVATOCommand waitingCommand in mQueue)
                            {
                                waitingCommand.Document.NotifyWaiting();
                            }
                        }
                    }

                    // The worker runs on this loop's own thread of control, so one queue processes
                    // one command at a time in FIFO order.
                    bool result = await mWorker.ProcessAsync(command).ConfigureAwait(false);

                    // A false result without Requeue drops the command; it is neither retried nor
                    // passed on.
                    if (result)
                    {
                        // Pass it on to the next queue
                        if (mOutput != null)
                            mOutput.Enqueue(command);
                    }
                    else if (mCurrent.Requeue)
                    {
                        // This was a PDF where we need to wait for authentication
                        // to happen, so queue it up then pause for a bit. The flag is taken here,
                        // so a later attempt that fails with an error is not requeued again.
                        mCurrent.Requeue = false;
                        mQueue.Enqueue(mCurrent);
                        // The requeued command goes to the back, so other commands waiting behind
                        // it run first.
                        mCurrent.Document.NotifyWaiting();
                        mCurrent = null;

                        // The wait ends after PAUSE_TIME_MS or earlier on any Enqueue or Wake
                        // pulse, so a password arriving can retry before the full minute.
                        lock (mCondition)
                        {
                            Monitor.Wait(mCondition, PAUSE_TIME_MS);
                        }
                    }
                    
                    continue;
                }
                catch(OperationCanceledException /*e*/)
                {
                    // This means that something decided to cancel this command
                    // while it was running on us, it's fine, just move on.
                    continue;
                }
                catch(Exception /*e*/)
                {
                    // Something blew up, so silently skip.
                    continue;
                }
                finally
                {
                    // Cleared on every exit path, including exceptions, so Cancel never matches a
                    // command that is no longer running.
                    mCurrent = null;
                }
            }
        }

        async void RunWorkItem(IAsyncAction workItem)
        {
            try
            {
                await RunAsync().ConfigureAwait(false);
            }
            catch(Exception /*e*/)
            {
                // The work item should not die, thread should die if RunAsync throws.
            }
        }

        private ConcurrentQueue<TELVATOCommand> mQueue;
        private TELVATOCommand mCurrent;
        private IXWSWorker mWorker;
        private TELVATOQueue mOutput;

        private object mCondition;

        /// <summary>
        /// 60000 ms gives one minute between retries of a command waiting for a password.
        /// </summary>
        private static int PAUSE_TIME_MS = 60000; // 60 seconds of sleep times
    }
}

using System;
using System.Collections.Concurrent;
using System.Threading;

public partial class OCR
{
    private sealed partial class WorkerPlan
    {
        /// <summary>
        /// Starts every worker on the shared image, each with its own contrast multiplier, and waits
        /// for all of them. Returns the MRZ a worker recognized, or else the result of ProcessBySizes.
        /// </summary>
        public iMRZ Run()
        {
            // The workers post their completions to this thread, so Worker_RunWorkerCompleted runs
            // here and a failure it rethrows leaves Run to the caller of RecognizeAsync.
            CompletionQueue queue = new CompletionQueue();
            SynchronizationContext previous = SynchronizationContext.Current;
            int pending = workerCount;
            SynchronizationContext.SetSynchronizationContext(queue);
            try
            {
                for (int i = 0; i < workerCount; i++)
                {
                    owner.workers[i].RunWorkerCompleted += (sender, e) => pending--;
                    // Multipliers 1.0, 1.1, 1.2 and on, the range ProcessBySizes tries.
                    owner.workers[i].RunWorkerAsync(new ContrastJob() { image = sourceImage, contrast = 1f + 0.1f * i });
                }
                while (pending > 0)
                {
                    queue.Take()();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            lock (owner.resultLock)
            {
                if (owner.recognizedMrz != null)
                {
                    return owner.recognizedMrz;
                }
            }
            return owner.ProcessBySizes(sourceImage);
        }

        private sealed class CompletionQueue : SynchronizationContext
        {
            private readonly BlockingCollection<Action> posted = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                posted.Add(() => d(state));
            }

            public Action Take()
            {
                return posted.Take();
            }
        }
    }
}

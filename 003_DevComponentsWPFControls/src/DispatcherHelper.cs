using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Helpers that block the current thread's dispatcher until queued work at a given priority has
    /// run.
    /// </summary>
    public static class DispatcherHelper
    {
        /// <summary>
        /// Requests execution queue to startpulling the new callbacks from mesage queue.
        /// </summary>
        public static void DoEvents()
        {
            // Invoking an empty delegate at Background priority blocks until all queued work at
            // higher priorities has been processed.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(delegate { }));
        }

        /// <summary>
        /// Waits for the specified priority to be reached before continuing the code execution.
        /// This method allows for example to queue up an action with Dispatcher.BeginInvoke at 'Render' priority and wait for that exact action to happen.
        /// Normally can produce efects also if 'Render' priority is specified in Dispatcher.Invoke since we are requesting the invocation of an actual action.
        /// </summary>
        /// <param name="priority"></param>
        public static void WaitForPriority(DispatcherPriority priority)
        {
            // A nested frame keeps pumping messages until the queued operation clears Continue, so
            // all higher-priority work runs first.
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherOperation exitOperation = Dispatcher.CurrentDispatcher.BeginInvoke(priority, new DispatcherOperationCallback(ExitFrameOperation), frame);
            Dispatcher.PushFrame(frame);

            // If the frame exited for another reason, such as dispatcher shutdown, the
            // still-pending operation is aborted so it never runs later.
            if (exitOperation.Status != DispatcherOperationStatus.Completed)
                exitOperation.Abort();
        }

        static object ExitFrameOperation(object obj)
        {
            DispatcherFrame frame = (DispatcherFrame)obj;
            frame.Continue = false;
            return null;
        }
    }
}

using Autodesk.Revit.UI;
using Telvino.Update.MessageAndLoggingServices.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Telvino.Update.UI.Handlers
{
    /// <summary>
    /// Runs actions in the host's API context: Run queues the action and raises an external event;
    /// when the host runs the event, every queued action gets the UIApplication in turn. The task
    /// ends with the action, or faults with its exception.
    /// </summary>
    public class RevitTask : IExternalEventHandler
    {
        private readonly ConcurrentQueue<(Action<UIApplication> Action, TaskCompletionSource<bool> Completion)> _queue = new();
        private readonly ExternalEvent _externalEvent;

        /// <summary>
        /// Must be created in an API context, as every external event is.
        /// </summary>
        public RevitTask()
        {
            _externalEvent = ExternalEvent.Create(this);
        }

        public Task Run(Action<UIApplication> action)
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _queue.Enqueue((action, completion));
            _externalEvent.Raise();
            return completion.Task;
        }

        public void Execute(UIApplication app)
        {
            while (_queue.TryDequeue(out var item))
            {
                try
                {
                    item.Action(app);
                    item.Completion.SetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    item.Completion.SetException(ex);
                }
            }
        }

        public string GetName() => nameof(RevitTask);
    }
}

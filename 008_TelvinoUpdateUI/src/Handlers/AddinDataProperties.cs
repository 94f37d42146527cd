using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Telvino.Update.UI.Handlers
{
    /// <summary>
    /// What the windows and panes share about the running add-in: the Revit application (set by
    /// the add-in's start and commands) and RvtTask, which runs work in Revit's API context. The
    /// first call must come from the API context (the add-in's start), because RvtTask creates its
    /// external event there.
    /// </summary>
    public class AddinDataProperties
    {
        private static AddinDataProperties _addinDataProperties = null;

        private AddinDataProperties()
        {
            RvtTask = new RevitTask();
        }

        public UIApplication uiapp { get; set; }

        public RevitTask RvtTask { get; }

        public static AddinDataProperties GetAddinDataProperties()
        {
            if (_addinDataProperties == null)
                _addinDataProperties = new AddinDataProperties();

            return _addinDataProperties;
        }
    }

    /// <summary>
    /// Queues actions for Revit's API context. Revit runs them, in order, when it next runs the
    /// external event; each returned task ends when its action has run, or faults with what it
    /// threw.
    /// </summary>
    public class RevitTask : IExternalEventHandler
    {
        private readonly ConcurrentQueue<(Action<UIApplication> Action, TaskCompletionSource<bool> Completion)> _actions = new();
        private readonly ExternalEvent _externalEvent;

        public RevitTask()
        {
            _externalEvent = ExternalEvent.Create(this);
        }

        public Task Run(Action<UIApplication> action)
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _actions.Enqueue((action, completion));
            _externalEvent.Raise();
            return completion.Task;
        }

        public void Execute(UIApplication app)
        {
            while (_actions.TryDequeue(out var queued))
            {
                try
                {
                    queued.Action(app);
                    queued.Completion.SetResult(true);
                }
                catch (Exception e)
                {
                    queued.Completion.SetException(e);
                }
            }
        }

        public string GetName() => nameof(RevitTask);
    }
}

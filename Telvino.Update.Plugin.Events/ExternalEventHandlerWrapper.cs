/*
 * Callers store one argument and raise a Revit external event. When Revit calls Execute, that
 * argument is taken and cleared under a lock, then passed to the typed Execute. A second Raise
 * before Execute runs overwrites the first argument.
 */
using Autodesk.Revit.UI;

namespace Telvino.Update.Plugin.Events
{
    public abstract class ExternalEventHandlerWrapper<T> : IExternalEventHandler
    {
        private readonly object _lock;

        private T _savedArgs;

        private readonly ExternalEvent _revitEvent;

        public ExternalEventHandlerWrapper()
        {
            _revitEvent = ExternalEvent.Create(this);
            _lock = new object();
        }

        public abstract void Execute(UIApplication app, T args);

        public void Execute(UIApplication app)
        {
            T args;

            lock (_lock)
            {
                args = _savedArgs;
                _savedArgs = default;
            }

            Execute(app, args);
        }

        public string GetName() => GetType().Name;

        public void Raise(T args)
        {
            lock (_lock)
            {
                _savedArgs = args;
            }

            _revitEvent.Raise();
        }
    }
}

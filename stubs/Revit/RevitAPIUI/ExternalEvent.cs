// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): ExternalEvent, IExternalEventHandler. See stubs/Revit/README.md.
namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Raise сразу выполняет обработчик с приложением хоста (последний созданный UIApplication); после Dispose — отказ.</summary>
    public partial class ExternalEvent : System.IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public void Dispose() => _disposed = true;

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            // Runs the handler before returning; Revit only queues it.
            _handler.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }
    }
}

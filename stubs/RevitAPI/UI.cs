// Stand-in for the Revit API (the host program), RevitAPIUI part: the UI application and
// documents, selection with a preset pick, external events (run by the host when it idles, on
// its UI synchronization context), task dialogs, ribbon items and dockable panes as data holders.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) => Option = option;
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The current selection, and picks. The stand-in has no user: a pick takes the next preset
    /// pick (through the filter), and with none left the user "pressed Esc".
    /// </summary>
    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new();
        private readonly Queue<ElementId[]> _presetPicks = new();

        internal Selection(Document document) => _document = document;

        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();

        /// <summary>Host side: what the user will pick at the next pick prompt.</summary>
        public void PresetPick(params ElementId[] elementIds) => _presetPicks.Enqueue(elementIds);

        public IList<Reference> PickObjects(ObjectType objectType) => PickObjects(objectType, null, "");
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) => PickObjects(objectType, selectionFilter, "");

        /// <summary>
        /// The object type and status prompt are ignored in this stub, and each pick returns whole
        /// elements from the next preset list, passed through the filter. Revit uses the object
        /// type to decide what the user may pick and shows the prompt in its status bar.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (_presetPicks.Count == 0)
                throw new Exceptions.OperationCanceledException();
            return _presetPicks.Dequeue()
                .Select(_document.GetElement)
                .Where(e => e != null)
                .Select(e => (Element: e, Reference: new Reference(e) { GlobalPoint = PointOf(e) }))
                .Where(p => selectionFilter is null || selectionFilter.AllowElement(p.Element) && selectionFilter.AllowReference(p.Reference, p.Reference.GlobalPoint))
                .Select(p => p.Reference)
                .ToList();
        }

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, "");
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        /// <summary>
        /// An empty result after filtering counts as a cancelled pick here, so this throws
        /// OperationCanceledException instead of waiting for the user to pick again.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
            => PickObjects(objectType, selectionFilter, statusPrompt).FirstOrDefault() ?? throw new Exceptions.OperationCanceledException();

        private static XYZ PointOf(Element element) => element.Location switch
        {
            LocationPoint p => p.Point,
            LocationCurve c => c.Curve.Evaluate(0.5, true),
            _ => XYZ.Zero
        };
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = 1, Succeeded = 0, Failed = -1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application) => Application = application;

        public UIApplication Application { get; }
        public View View => Application.ActiveUIDocument?.ActiveView;
    }

    public class UIDocument
    {
        private readonly List<ElementType> _placementRequests = new();

        internal UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView => Document.ActiveView;

        /// <summary>Host side: the types the add-in asked the user to place, in order.</summary>
        public IReadOnlyList<ElementType> PlacementRequests => _placementRequests;

        /// <summary>Queues interactive placement of the type; the stand-in's user places nothing.</summary>
        public void PostRequestForElementTypePlacement(ElementType elementType) => _placementRequests.Add(elementType);

        /// <summary>Starts interactive placement of the symbol; the stand-in's user places nothing.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol) => _placementRequests.Add(familySymbol);

    }

    public class UIApplication
    {
        private readonly Dictionary<Document, UIDocument> _uiDocuments = new();
        private Document _active;
        private readonly UIApplication _session;

        internal UIApplication(Application application, UIControlledApplication ui)
        {
            Application = application;
            ControlledUI = ui;
            application.Session = this;
        }

        /// <summary>Another handle on the running session (its active document and panes).</summary>
        public UIApplication(Application application)
        {
            _session = application.Session;
            Application = application;
            ControlledUI = _session.ControlledUI;
        }

        public Application Application { get; }
        internal UIControlledApplication ControlledUI { get; }

        public UIDocument ActiveUIDocument => _session is not null ? _session.ActiveUIDocument : _active is null || !_active.IsValidObject ? null : UIDocumentOf(_active);

        public event EventHandler<IdlingEventArgs> Idling;

        public DockablePane GetDockablePane(DockablePaneId id) => ControlledUI.GetDockablePane(id);

        internal UIDocument UIDocumentOf(Document document)
        {
            if (!_uiDocuments.TryGetValue(document, out UIDocument uiDocument))
                _uiDocuments[document] = uiDocument = new UIDocument(document);
            return uiDocument;
        }

        internal void Activate(Document document) => _active = document;
        internal void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
    }

    /// <summary>The UI as add-ins see it while they start: ribbon, panes and the application's events.</summary>
    public class UIControlledApplication
    {
        private readonly List<string> _tabs = new();
        private readonly List<RibbonPanel> _panels = new();
        private readonly Dictionary<Guid, DockablePane> _panes = new();

        internal UIControlledApplication(Application application)
        {
            ControlledApplication = new ControlledApplication(application);
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>The id of the add-in being started (set by the host for each add-in).</summary>
        public AddInId ActiveAddInId { get; internal set; }

        public event EventHandler<IdlingEventArgs> Idling;

        internal IReadOnlyList<string> Tabs => _tabs;
        internal IReadOnlyList<RibbonPanel> Panels => _panels;
        internal IEnumerable<DockablePane> Panes => _panes.Values;
        internal void RaiseIdling(UIApplication sender) => Idling?.Invoke(sender, new IdlingEventArgs());

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.Contains(tabName))
                throw new Exceptions.ArgumentException($"The tab {tabName} already exists.");
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (tabName != "Add-Ins" && !_tabs.Contains(tabName))
                throw new Exceptions.ArgumentException($"The tab {tabName} does not exist.");
            if (_panels.Any(p => p.Tab == tabName && p.Name == panelName))
                throw new Exceptions.ArgumentException($"The panel {panelName} already exists.");
            var panel = new RibbonPanel(tabName, panelName);
            _panels.Add(panel);
            return panel;
        }

        /// <summary>Registers the pane and lets its provider set it up at once.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (_panes.ContainsKey(id.Guid))
                throw new Exceptions.ArgumentException("A pane with this id is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            _panes[id.Guid] = new DockablePane(id, title, data);
        }

        public DockablePane GetDockablePane(DockablePaneId id)
            => _panes.TryGetValue(id.Guid, out DockablePane pane) ? pane : throw new Exceptions.InvalidOperationException("The pane is not registered.");
    }

    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close, CommandLink1, CommandLink2 }

    /// <summary>Shows its text on the host's console (the stand-in has no screen).</summary>
    public class TaskDialog
    {
        /// <summary>
        /// This stub prints the text and always returns Close at once, unlike Revit, which shows a
        /// modal dialog and returns the button the user chose.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            return TaskDialogResult.Close;
        }
    }

    #region External events

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>
    /// Raise queues the handler; the host runs pending handlers when it idles (RunPending), on the
    /// thread that idles, under the host's UI synchronization context.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly ConcurrentQueue<ExternalEvent> Pending = new();
        private static readonly HostSynchronizationContext Context = new();

        private readonly IExternalEventHandler _handler;
        private int _pending;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public ExternalEventRequest Raise()
        {
            if (_disposed)
                return ExternalEventRequest.Denied;
            if (Interlocked.Exchange(ref _pending, 1) == 1)
                return ExternalEventRequest.Pending;
            Pending.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => _disposed = true;

        /// <summary>
        /// Host side: runs the handlers raised so far and then the work posted to the UI context.
        /// Returns the number of handlers run.
        /// </summary>
        public static int RunPending(UIApplication app) => RunOnUIContext(() =>
        {
            int count = 0;
            while (Pending.TryDequeue(out ExternalEvent e))
            {
                Interlocked.Exchange(ref e._pending, 0);
                if (e._disposed) continue;
                e._handler.Execute(app);
                count++;
            }
            return count;
        });

        internal static T RunOnUIContext<T>(Func<T> work)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Context);
            try
            {
                T result = work();
                Context.Pump();
                return result;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Like Revit's UI thread: work posted to it runs when the host idles.</summary>
        private class HostSynchronizationContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();

            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Pump()
            {
                while (_queue.TryDequeue(out var work))
                    work.Callback(work.State);
            }
        }
    }

    #endregion

    #region Ribbon

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) => Name = name;

        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public abstract class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            Data = data;
            LargeImage = data.LargeImage;
            Image = data.Image;
        }

        public PushButtonData Data { get; }
        public string ClassName => Data.ClassName;
        public string AssemblyName => Data.AssemblyName;
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();

        internal RibbonPanel(string tab, string name)
        {
            Tab = tab;
            Name = name;
            Title = name;
        }

        internal string Tab { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        /// <summary>
        /// This stub accepts only PushButtonData and throws ArgumentException for any other item
        /// data, unlike Revit, which also adds pulldown buttons, split buttons and other item
        /// kinds.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData is not PushButtonData data)
                throw new Exceptions.ArgumentException("Only push buttons are supported.");
            if (_items.Any(i => i.Name == data.Name))
                throw new Exceptions.ArgumentException($"An item named {data.Name} already exists in the panel.");
            var button = new PushButton(data);
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    #endregion

    #region Dockable panes

    public class DockablePaneId
    {
        public DockablePaneId(Guid value) => Guid = value;

        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static DockablePaneId PropertiesPalette { get; } = new(new Guid("B50F9A33-3F4C-4A3D-9C1B-1F2D3E4A5B60"));
        }
    }

    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
        public DockablePaneId TabBehind { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new();
        public bool VisibleByDefault { get; set; } = true;
    }

    /// <summary>A registered pane: shown or hidden as the add-in asks.</summary>
    public class DockablePane
    {
        private readonly string _title;
        private bool _shown;

        internal DockablePane(DockablePaneId id, string title, DockablePaneProviderData data)
        {
            Id = id;
            _title = title;
            Data = data;
            _shown = data.VisibleByDefault;
        }

        public DockablePaneId Id { get; }
        internal DockablePaneProviderData Data { get; }
        public string GetTitle() => _title;
        public bool IsShown() => _shown;
        public void Show() => _shown = true;
        public void Hide() => _shown = false;
    }

    #endregion
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _elements = new();

        public int Size => _elements.Count;
        public bool IsEmpty => _elements.Count == 0;
        public void Insert(Element element) => _elements.Add(element);
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

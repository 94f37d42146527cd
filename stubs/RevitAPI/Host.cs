// Stand-in for the Revit API (the host program): the host itself, which tests and the example
// host drive. It starts add-ins as Revit does, creates and opens documents (raising the document
// events), makes a document active, and idles (Idling, then pending external events).
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.StandIn
{
    public class Host
    {
        private readonly List<(IExternalApplication AddIn, AddInId Id)> _started = new();

        /// <param name="loginUserId">The signed-in host user; empty means nobody is signed in.</param>
        public Host(string loginUserId = "")
        {
            Application.SetLogin(loginUserId);
            Application = new Application();
            UIControlledApplication = new UIControlledApplication(Application);
            UIApplication = new UIApplication(Application, UIControlledApplication);
        }

        public Application Application { get; }
        public UIControlledApplication UIControlledApplication { get; }
        public UIApplication UIApplication { get; }
        public UIDocument ActiveUIDocument => UIApplication.ActiveUIDocument;
        public IReadOnlyList<string> RibbonTabs => UIControlledApplication.Tabs;
        public IReadOnlyList<RibbonPanel> RibbonPanels => UIControlledApplication.Panels;
        public IEnumerable<DockablePane> DockablePanes => UIControlledApplication.Panes;

        /// <summary>Starts an add-in; a start that throws is reported and counts as failed.</summary>
        public Result StartAddIn(IExternalApplication addIn, Guid addInId)
        {
            var id = new AddInId(addInId);
            UIControlledApplication.ActiveAddInId = id;
            Result result;
            try
            {
                result = addIn.OnStartup(UIControlledApplication);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[Host] {addIn.GetType().FullName} failed to start: {e.Message}");
                result = Result.Failed;
            }
            if (result == Result.Succeeded)
                _started.Add((addIn, id));
            return result;
        }

        /// <summary>Raises ApplicationInitialized once the add-ins have started.</summary>
        public void Initialized() => UIControlledApplication.ControlledApplication.RaiseApplicationInitialized();

        public void ShutDown()
        {
            for (int i = _started.Count - 1; i >= 0; i--)
            {
                UIControlledApplication.ActiveAddInId = _started[i].Id;
                _started[i].AddIn.OnShutdown(UIControlledApplication);
            }
            _started.Clear();
        }

        /// <summary>A new empty project: raises DocumentCreated and makes it the active document.</summary>
        public Document NewProject(string title, DisplayUnit units = DisplayUnit.IMPERIAL)
        {
            var document = new Document(Application, title, false, BuiltInCategory.OST_GenericModel, units);
            Application.RaiseDocumentCreated(document);
            UIApplication.Activate(document);
            return document;
        }

        /// <summary>Opens a document file: raises DocumentOpened and makes it the active document.</summary>
        public Document Open(string path)
        {
            Document document = Application.OpenDocumentFile(path);
            UIApplication.Activate(document);
            return document;
        }

        /// <summary>Opens a document built in memory: raises DocumentOpened and makes it active.</summary>
        public void Open(Document document)
        {
            Application.RaiseDocumentOpened(document);
            UIApplication.Activate(document);
        }

        /// <summary>Idles: raises Idling, then runs the pending external events; returns how many ran.</summary>
        public int Idle() => ExternalEvent.RunOnUIContext(() =>
        {
            UIControlledApplication.RaiseIdling(UIApplication);
            UIApplication.RaiseIdling();
            return ExternalEvent.RunPending(UIApplication);
        });

        /// <summary>Runs a command as a click on its ribbon button does.</summary>
        public Result RunCommand(IExternalCommand command, out string message)
        {
            message = "";
            return command.Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet());
        }
    }
}

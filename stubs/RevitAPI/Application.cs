// Stand-in for the Revit API (the host program): the application (version, login, shared
// parameter file, opening documents, document events), its creation methods, add-in ids and
// the updater registry that runs updaters when a transaction commits.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
    }

    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        internal DocumentOpenedEventArgs(Document document) => Document = document;

        public Document Document { get; }
    }

    public class DocumentCreatedEventArgs : RevitAPIEventArgs
    {
        internal DocumentCreatedEventArgs(Document document) => Document = document;

        public Document Document { get; }
    }

    public class ApplicationInitializedEventArgs : RevitAPIEventArgs
    {
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// The running host. The stand-in host (Autodesk.Revit.StandIn.Host) makes one and raises its
    /// events; documents it opens or creates are kept until closed.
    /// </summary>
    public class Application
    {
        private static string _loginUserId = "";
        private readonly List<Document> _documents = new();

        public Application()
        {
            Create = new Creation.Application();
        }

        /// <summary>Whether a user is signed in to the host (the stand-in host decides).</summary>
        public static bool IsLoggedIn => !string.IsNullOrEmpty(_loginUserId);

        internal static void SetLogin(string userId) => _loginUserId = userId ?? "";

        public string LoginUserId
        {
            get => _loginUserId;
            // Settable here through SetLogin; in the Revit API LoginUserId is read-only.
            set => SetLogin(value);
        }
        public string Username => _loginUserId;
        internal UI.UIApplication Session { get; set; }
        /// <summary>
        /// Always 2026 here; Revit gives the version number of the running program.
        /// </summary>
        public string VersionNumber => "2026";
        public Creation.Application Create { get; }
        public string SharedParametersFilename { get; set; } = "";

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;

        internal IReadOnlyList<Document> Documents => _documents;

        /// <summary>The file named by SharedParametersFilename, or null when it is missing or unreadable.</summary>
        public DefinitionFile OpenSharedParameterFile() => DefinitionFile.Read(SharedParametersFilename);

        /// <summary>Opens a document file (a stand-in document written by SaveAs) and raises DocumentOpened.</summary>
        public Document OpenDocumentFile(string modelPathName)
        {
            Document document = Document.Open(this, modelPathName);
            RaiseDocumentOpened(document);
            return document;
        }

        internal void Opened(Document document) => _documents.Add(document);
        internal void Closed(Document document) => _documents.Remove(document);

        internal void RaiseDocumentOpened(Document document) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
        internal void RaiseDocumentCreated(Document document) => DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(document));
    }

    /// <summary>The application as add-ins see it while they start: its events are the application's.</summary>
    public class ControlledApplication
    {
        private readonly Application _application;

        internal ControlledApplication(Application application) => _application = application;

        public string VersionNumber => _application.VersionNumber;
        public string SharedParametersFilename
        {
            get => _application.SharedParametersFilename;
            set => _application.SharedParametersFilename = value;
        }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        {
            add => _application.DocumentOpened += value;
            remove => _application.DocumentOpened -= value;
        }

        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated
        {
            add => _application.DocumentCreated += value;
            remove => _application.DocumentCreated -= value;
        }

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

        internal void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(_application, new ApplicationInitializedEventArgs());
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Application
    {
        internal Application() { }

        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
        public InstanceBinding NewInstanceBinding() => new();
    }
}

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        private readonly Guid _guid;

        public AddInId(Guid val) => _guid = val;

        public Guid GetGUID() => _guid;
        public override bool Equals(object obj) => obj is AddInId o && o._guid == _guid;
        public override int GetHashCode() => _guid.GetHashCode();
    }

    public class UpdaterId
    {
        private readonly AddInId _addInId;
        private readonly Guid _guid;

        public UpdaterId(AddInId addInId, Guid guid)
        {
            _addInId = addInId;
            _guid = guid;
        }

        public Guid GetGUID() => _guid;
        public override bool Equals(object obj) => obj is UpdaterId o && Equals(o._addInId, _addInId) && o._guid == _guid;
        public override int GetHashCode() => HashCode.Combine(_addInId, _guid);
    }

    public enum ChangePriority
    {
        GridsLevelsReferencePlanes,
        FloorsRoofsStructuralWalls,
        FreeStandingComponents,
        MEPAccessoriesFittingsSegmentsWires,
        MEPFixtures,
        MEPSystems,
        Annotations,
        Views,
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    /// <summary>What a committing transaction changed that matches the updater's triggers.</summary>
    public class UpdaterData
    {
        private readonly Document _document;
        private readonly List<(ElementId Id, ChangeType Change)> _triggers;
        private readonly ICollection<ElementId> _added, _modified;

        internal UpdaterData(Document document, List<(ElementId, ChangeType)> triggers,
                             ICollection<ElementId> added, ICollection<ElementId> modified)
        {
            _document = document;
            _triggers = triggers;
            _added = added;
            _modified = modified;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        /// <summary>
        /// Revit's UpdaterData also offers GetDeletedElementIds and IsChangeTriggered, which this
        /// stub lacks.
        /// </summary>
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();

    }

    /// <summary>
    /// The session's updaters and their triggers. When a transaction commits, each updater whose
    /// triggers match an added or changed element runs once, inside that transaction.
    /// </summary>
    public static class UpdaterRegistry
    {
        private class Registration
        {
            public IUpdater Updater;
            public int Order;
            public readonly List<(ElementFilter Filter, ChangeType Change)> Triggers = new();
        }

        private static readonly List<Registration> Registrations = new();

        public static void RegisterUpdater(IUpdater updater) => RegisterUpdater(updater, false);

        /// <summary>
        /// isOptional is ignored here; in Revit it decides whether a document that used the updater
        /// warns when it is opened without that updater.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            lock (Registrations)
            {
                if (Find(updater.GetUpdaterId()) != null)
                    throw new Exceptions.ArgumentException("The updater is already registered.");
                Registrations.Add(new Registration { Updater = updater, Order = Registrations.Count });
            }
        }

        public static bool IsUpdaterRegistered(UpdaterId id)
        {
            lock (Registrations) return Find(id) != null;
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            lock (Registrations)
            {
                Registration registration = Find(id) ?? throw new Exceptions.ArgumentException("The updater is not registered.");
                Registrations.Remove(registration);
            }
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            lock (Registrations)
            {
                Registration registration = Find(id) ?? throw new Exceptions.ArgumentException("The updater is not registered.");
                registration.Triggers.Add((filter, change));
            }
        }

        private static Registration Find(UpdaterId id) => Registrations.FirstOrDefault(r => r.Updater.GetUpdaterId().Equals(id));

        internal static void Run(Document document, HashSet<long> added, Dictionary<long, HashSet<long>> modified)
        {
            List<Registration> registrations;
            lock (Registrations)
                registrations = Registrations.OrderBy(r => r.Updater.GetChangePriority()).ThenBy(r => r.Order).ToList();
            // What the transaction changed before any updater ran decides which updaters run.
            var addedIds = added.ToList();
            var modifiedIds = modified.ToDictionary(m => m.Key, m => m.Value.ToList());
            foreach (Registration registration in registrations)
            {
                var triggers = new List<(ElementId, ChangeType)>();
                foreach (var (filter, change) in registration.Triggers)
                {
                    // Every trigger that is not an addition is matched as a change of its
                    // ParameterId, so element deletions and geometry changes never start an
                    // updater here, as they can in Revit.
                    IEnumerable<long> candidates = change.ChangeKind == ChangeType.Kind.Addition
                        ? addedIds
                        : modifiedIds.Where(m => m.Value.Contains(change.ParameterId.Value)).Select(m => m.Key);
                    foreach (long id in candidates)
                    {
                        Element element = document.GetElement(new ElementId(id));
                        if (element != null && filter.PassesFilter(element))
                            triggers.Add((element.Id, change));
                    }
                }
                if (triggers.Count == 0)
                    continue;
                var ids = triggers.Select(t => t.Item1).ToHashSet();
                registration.Updater.Execute(new UpdaterData(document, triggers,
                    addedIds.Select(i => new ElementId(i)).Where(ids.Contains).ToList(),
                    modifiedIds.Keys.Select(i => new ElementId(i)).Where(ids.Contains).ToList()));
            }
        }
    }
}

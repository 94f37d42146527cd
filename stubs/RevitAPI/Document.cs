// Stand-in for the Revit API (the host program): an in-memory document of elements, with
// transactions that commit (running the registered updaters) or roll back, element collectors
// and filters, and saving to and opening from a file (the stand-in's own JSON form).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Autodesk.Revit.DB
{
    public enum DisplayUnit { IMPERIAL, METRIC }

    public class Document
    {
        private string _title;
        private string _pathName = "";
        private bool _isFamilyDocument;
        private DisplayUnit _displayUnitSystem;
        private Settings _settings = new();
        private SortedDictionary<long, Element> _elements = new();
        private long _nextId = 1000;
        private BindingMap _parameterBindings;
        private FamilyManager _familyManager;
        private Family _ownerFamily;

        [Transient] private Application _application;
        [Transient] private Creation.Document _create;
        [Transient] private Transaction _transaction;
        [Transient] private TransactionGroup _group;
        [Transient] private List<Action> _undo;
        [Transient] private HashSet<long> _added;
        [Transient] private Dictionary<long, HashSet<long>> _modified;
        [Transient] private bool _isModified;
        [Transient] private bool _closed;

        /// <summary>
        /// Host side: a new, empty project or family document, with one view. A family document
        /// gets a family manager with one type named after the document and an owner family of the
        /// category; a project document gets its project information.
        /// </summary>
        public Document(Application application, string title, bool isFamilyDocument = false,
                        BuiltInCategory familyCategory = BuiltInCategory.OST_GenericModel, DisplayUnit units = DisplayUnit.IMPERIAL)
        {
            _title = title;
            _isFamilyDocument = isFamilyDocument;
            _displayUnitSystem = units;
            _parameterBindings = new BindingMap(this);
            if (isFamilyDocument)
            {
                _familyManager = new FamilyManager(this, title);
                _ownerFamily = new Family(this, title, familyCategory);
            }
            else
            {
                new ProjectInfo(this);
            }
            new View(this, "{3D}");
            Attach(application);
        }

        internal void Attach(Application application)
        {
            _application = application;
            _create = new Creation.Document(this);
            application?.Opened(this);
        }

        public Application Application => _application;
        public Creation.Document Create => _create;
        public string Title => _title;
        public bool IsFamilyDocument => _isFamilyDocument;
        public bool IsModifiable => _transaction != null;
        public bool IsValidObject => !_closed;
        public Settings Settings => _settings;
        public BindingMap ParameterBindings => _parameterBindings;
        public FamilyManager FamilyManager => _familyManager;
        public Family OwnerFamily => _ownerFamily;
        public DisplayUnit DisplayUnitSystem => _displayUnitSystem;
        public ProjectInfo ProjectInformation => _elements.Values.OfType<ProjectInfo>().FirstOrDefault();
        public View ActiveView => _elements.Values.OfType<View>().FirstOrDefault();

        internal IEnumerable<Element> Elements => _elements.Values;

        #region Elements

        public Element GetElement(ElementId id) => id is not null && _elements.TryGetValue(id.Value, out Element e) ? e : null;
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

        internal void AddElement(Element element)
        {
            long id = _nextId++;
            element.SetId(new ElementId(id));
            _elements[id] = element;
            if (_transaction != null)
            {
                _undo.Add(() => { _elements.Remove(id); element.MarkDeleted(true); });
                _added.Add(id);
            }
        }

        /// <summary>Deletes the element and what depends on it; returns every deleted id.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            RequireTransaction();
            Element element = GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<Element>();
            Collect(element, deleted);
            foreach (Element e in deleted)
            {
                e.OnDeleted();
                long id = e.Id.Value;
                _elements.Remove(id);
                e.MarkDeleted(true);
                _undo.Add(() => { _elements[id] = e; e.MarkDeleted(false); });
                _added.Remove(id);
                _modified.Remove(id);
            }
            return deleted.Select(e => e.Id).ToList();
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
            => elementIds.Where(id => GetElement(id) != null).SelectMany(Delete).ToList();

        private static void Collect(Element element, List<Element> into)
        {
            if (into.Contains(element)) return;
            into.Add(element);
            foreach (Element dependent in element.GetDependents().ToList())
                Collect(dependent, into);
        }

        #endregion

        #region Changes and transactions

        internal void RequireTransaction()
        {
            if (_transaction == null)
                throw new Exceptions.ModificationOutsideTransactionException();
        }

        /// <summary>Records a change of the element (or of the document when element is null).</summary>
        internal void Change(Element element, ElementId parameterId, Action undo)
        {
            RequireTransaction();
            _undo.Add(undo);
            if (element?.Id is null || _added.Contains(element.Id.Value))
                return;
            if (!_modified.TryGetValue(element.Id.Value, out HashSet<long> parameters))
                _modified[element.Id.Value] = parameters = new HashSet<long>();
            if (parameterId is not null)
                parameters.Add(parameterId.Value);
        }

        internal void BeginTransaction(Transaction transaction)
        {
            if (_closed)
                throw new Exceptions.InvalidOperationException("The document is closed.");
            if (_transaction != null)
                throw new Exceptions.InvalidOperationException("Starting a new transaction is not permitted: another transaction is open.");
            _transaction = transaction;
            _undo = new List<Action>();
            _added = new HashSet<long>();
            _modified = new Dictionary<long, HashSet<long>>();
        }

        internal void CommitTransaction()
        {
            UpdaterRegistry.Run(this, _added, _modified);
            _group?.Keep(_undo);
            _isModified = true;
            _transaction = null;
        }

        internal void RollBackTransaction()
        {
            Undo(_undo);
            _transaction = null;
        }

        internal static void Undo(List<Action> undo)
        {
            for (int i = undo.Count - 1; i >= 0; i--)
                undo[i]();
            undo.Clear();
        }

        internal TransactionGroup Group
        {
            get => _group;
            set => _group = value;
        }

        #endregion

        #region Files

        public void Save() => SaveAs(_pathName, new SaveAsOptions { OverwriteExistingFile = true });

        public void SaveAs(string filepath) => SaveAs(filepath, new SaveAsOptions());

        /// <summary>
        /// Writes the document. Over an existing file (allowed by the options), the previous file
        /// is kept as "name.0001.ext" when backups are allowed.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (string.IsNullOrEmpty(filepath))
                throw new Exceptions.FileArgumentException("The document has no file path.");
            if (_transaction != null)
                throw new Exceptions.InvalidOperationException("The document cannot be saved while a transaction is open.");
            if (File.Exists(filepath))
            {
                if (!options.OverwriteExistingFile && filepath != _pathName)
                    throw new Exceptions.FileArgumentException($"The file {filepath} already exists.");
                if (options.MaximumBackups > 0)
                {
                    string backup = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filepath)),
                        Path.GetFileNameWithoutExtension(filepath) + ".0001" + Path.GetExtension(filepath));
                    File.Copy(filepath, backup, true);
                }
            }
            DocumentFile.Write(this, filepath);
            _pathName = filepath;
            _title = Path.GetFileNameWithoutExtension(filepath);
            _isModified = false;
        }

        public bool Close(bool saveModified)
        {
            if (saveModified && _isModified && !string.IsNullOrEmpty(_pathName))
                Save();
            _closed = true;
            _application?.Closed(this);
            return true;
        }

        internal static Document Open(Application application, string path)
        {
            Document document = DocumentFile.Read(path);
            document._pathName = path;
            document._title = Path.GetFileNameWithoutExtension(path);
            document.Attach(application);
            return document;
        }

        internal Document Copy(Application application)
        {
            Document copy = DocumentFile.FromJson(DocumentFile.ToJson(this));
            copy.Attach(application);
            return copy;
        }

        #endregion

        #region Families

        /// <summary>Opens the family for editing: a family document of its types and parameters.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (_transaction != null)
                throw new Exceptions.InvalidOperationException("EditFamily cannot be called while a transaction is open.");
            return loadedFamily.CreateFamilyDocument(_application);
        }

        public bool LoadFamily(string filename, out Family family) => LoadFamily(filename, null, out family);

        /// <summary>
        /// Loads the family file; the family takes the file's name. When a family of that name is
        /// already loaded it is only reloaded if the options allow it.
        /// </summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            RequireTransaction();
            Document source = DocumentFile.Read(filename);
            if (!source.IsFamilyDocument)
                throw new Exceptions.ArgumentException("The file is not a family file.");
            source.Attach(null);
            string name = Path.GetFileNameWithoutExtension(filename);
            family = null;
            Family existing = Elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (existing is null)
            {
                family = Family.Load(this, name, source);
                return true;
            }
            bool inUse = existing.GetFamilySymbolIds().Any(id => ((FamilySymbol)GetElement(id)).GetDependentsOfType().Any());
            bool overwriteParameterValues = false;
            if (familyLoadOptions is null || !familyLoadOptions.OnFamilyFound(inUse, out overwriteParameterValues))
                return false;
            existing.Reload(source, overwriteParameterValues);
            family = existing;
            return true;
        }

        #endregion
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; } = 3;
        /// <summary>
        /// Compact is never read in this stub, whereas in Revit it asks for the file to be
        /// compacted when it is saved.
        /// </summary>
        public bool Compact { get; set; }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _failureHandlingOptions = new();

        public Transaction(Document document) : this(document, "Transaction") { }

        public Transaction(Document document, string name)
        {
            _document = document;
            _name = name;
        }

        public string GetName() => _name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;

        public TransactionStatus Start(string name)
        {
            _name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            _document.BeginTransaction(this);
            return _status = TransactionStatus.Started;
        }

        /// <summary>Commits: the updaters registered for the changes run first, inside the transaction.</summary>
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.CommitTransaction();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.RollBackTransaction();
            return _status = TransactionStatus.RolledBack;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandlingOptions = options;

        /// <summary>A transaction disposed while still open is rolled back.</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }
    }

    /// <summary>Groups transactions so that they can be undone or kept together.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private readonly List<Action> _undo = new();

        public TransactionGroup(Document document) : this(document, "Transaction Group") { }

        public TransactionGroup(Document document, string name)
        {
            _document = document;
            _name = name;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;

        public TransactionStatus Start(string name)
        {
            _name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (_document.Group != null || _document.IsModifiable)
                throw new Exceptions.InvalidOperationException("A transaction or group is already open.");
            _document.Group = this;
            return _status = TransactionStatus.Started;
        }

        internal void Keep(List<Action> undo) => _undo.AddRange(undo);

        /// <summary>
        /// In Revit, Assimilate merges the group's transactions into a single undo step, while
        /// Commit keeps them as separate steps. This stub treats the two the same.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();

        public TransactionStatus Commit()
        {
            End();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            End();
            Document.Undo(_undo);
            return _status = TransactionStatus.RolledBack;
        }

        private void End()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (_document.IsModifiable)
                throw new Exceptions.InvalidOperationException("A transaction of the group is still open.");
            _document.Group = null;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && !_document.IsModifiable)
                RollBack();
        }
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>The stand-in raises no warnings, so a preprocessor is kept but never has work.</summary>
    public class FailureHandlingOptions
    {
        private IFailuresPreprocessor _preprocessor;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            _preprocessor = preprocessor;
            return this;
        }

    }

    public class FailureMessageAccessor
    {
        /// <summary>
        /// This stub always gives Warning, whereas Revit reports each message's own severity.
        /// </summary>
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new();

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages;
        public void DeleteWarning(FailureMessageAccessor failure) => _messages.Remove(failure);
    }

    #region Collectors and filters

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
        public bool PassesFilter(Document document, ElementId elementId) => document.GetElement(elementId) is Element e && PassesFilter(e);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        private readonly bool _inverted;

        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { _type = type; _inverted = inverted; }

        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element) != _inverted;
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;
        private readonly bool _inverted;

        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) { _categoryId = categoryId; _inverted = inverted; }

        public override bool PassesFilter(Element element) => (element.Category?.Id == _categoryId) != _inverted;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _categoryIds;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) => _categoryIds = categories.Select(c => new ElementId(c)).ToHashSet();
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) => _categoryIds = categoryIds.ToHashSet();

        public override bool PassesFilter(Element element) => element.Category is Category c && _categoryIds.Contains(c.Id);
    }

    /// <summary>Elements whose bounding box meets the solid's bounding box.</summary>
    public class ElementIntersectsSolidFilter : ElementFilter
    {
        private readonly Solid _solid;

        public ElementIntersectsSolidFilter(Solid solid) => _solid = solid;

        public override bool PassesFilter(Element element)
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if (box is null) return false;
            BoundingBoxXYZ solid = _solid.GetBoundingBox();
            // Revit's filter tests the element's geometry against the solid itself, while this
            // stub compares only the two bounding boxes, so an element whose box merely overlaps
            // the solid's box passes.
            return box.Min.X <= solid.Max.X && box.Max.X >= solid.Min.X
                && box.Min.Y <= solid.Max.Y && box.Max.Y >= solid.Min.Y
                && box.Min.Z <= solid.Max.Z && box.Max.Z >= solid.Min.Z;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document) => _elements = document.Elements;

        /// <summary>The elements of a view: the stand-in shows every model element in every view.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) => _elements = document.Elements.Where(e => e is not ElementType);

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
            => _elements = elementIds.Select(document.GetElement).Where(e => e != null);

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _elements = _elements.Where(predicate);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

        /// <summary>
        /// Revit throws an InvalidOperationException when a collector with no filter applied is
        /// read, whereas this stub returns its elements unfiltered.
        /// </summary>
        public IList<Element> ToElements() => _elements.ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    #endregion

    /// <summary>
    /// The stand-in's document file: every field of the document's objects as JSON, references
    /// kept. Fields marked [Transient] (session state) are left out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class TransientAttribute : Attribute
    {
    }

    internal static class DocumentFile
    {
        private static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new FieldResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            Formatting = Formatting.Indented
        };

        public static string ToJson(Document document) => JsonConvert.SerializeObject(document, Settings);
        public static Document FromJson(string json) => JsonConvert.DeserializeObject<Document>(json, Settings);
        public static void Write(Document document, string path) => File.WriteAllText(path, ToJson(document));

        public static Document Read(string path)
        {
            if (!File.Exists(path))
                throw new Exceptions.FileArgumentException($"The file {path} does not exist.");
            try
            {
                return FromJson(File.ReadAllText(path)) ?? throw new JsonException("empty");
            }
            catch (JsonException e)
            {
                throw new Exceptions.FileArgumentException($"The file {path} is not a document file: {e.Message}");
            }
        }

        private class FieldResolver : DefaultContractResolver
        {
            private static bool IsOwn(Type type) => type.Assembly == typeof(Document).Assembly;

            // The stand-in's own collections are written as objects (their fields), not as lists.
            protected override JsonContract CreateContract(Type objectType)
                => IsOwn(objectType) && !objectType.IsEnum ? CreateObjectContract(objectType) : base.CreateContract(objectType);

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (IsOwn(objectType))
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                if (!IsOwn(type))
                    return base.CreateProperties(type, memberSerialization);
                var properties = new List<JsonProperty>();
                for (Type t = type; t != null && IsOwn(t); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsDefined(typeof(TransientAttribute)) || typeof(Delegate).IsAssignableFrom(field.FieldType))
                            continue;
                        JsonProperty property = CreateProperty(field, memberSerialization);
                        property.PropertyName = $"{t.Name}.{field.Name}";
                        property.ValueProvider = new ReflectionValueProvider(field);
                        property.Readable = property.Writable = true;
                        properties.Add(property);
                    }
                }
                return properties;
            }
        }
    }
}

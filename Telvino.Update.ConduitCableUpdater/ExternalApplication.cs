/*
 * Keeps part number and trade size parameters on Revit conduits in step with trade data stored on
 * conduit types. On startup the application registers an updater that fires when a conduit is
 * added, when its diameter changes or when a conduit type's comments change, and it makes sure the
 * extensible storage schema for that trade data exists. Each project document that is opened or
 * created goes through SharedParameterValidation, which brings the shared parameter file in line
 * with an embedded list and binds those parameters to the Conduit category. When the updater runs,
 * it reads the type's JSON, turns each size into a conduit or cable size through
 * TradeSizeConverter, and writes the matching size's code and label to each affected conduit. On
 * shutdown the event handlers are removed and the updater is unregistered by its fixed id.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.MessageAndLoggingServices.Utility;
using Telvino.Update.Plugin.Models;
using Telvino.Update.SharedResource;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using Telvino.Update.SharedResources;
using System.Collections.Generic;
using System;

namespace Telvino.Update.ConduitCableUpdater
{
    /// <summary>
    /// Manual modes: the add-in opens its own transactions, as SharedParameterValidation does.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]

    //Ui external application
    public class ExternalApplication : IExternalApplication
    {
        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                // Removal relies on delegate equality: a new delegate over the same method and the
                // same target instance matches the one added in OnStartup.
                application.ControlledApplication.DocumentOpened -= new EventHandler<DocumentOpenedEventArgs>(ControlledApplication_DocumentOpened);
                application.ControlledApplication.DocumentCreated -= new EventHandler<DocumentCreatedEventArgs>(ControlledApplication_DocumentCreated);

                // This updater is built only to read its id. The constructor rebuilds the static
                // id from the add-in id and a fixed GUID, so the id equals the registered one.
                var updater = new ConduitUpdater(application.ActiveAddInId);
                UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId());

                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // A failure is only logged, and Revit receives Failed.
                Logger.LogException(exception);
                return Result.Failed;
            }
        }

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Handlers come first, so every project opened or created from now on has its
                // shared parameters validated.
                application.ControlledApplication.DocumentOpened += new EventHandler<DocumentOpenedEventArgs>(ControlledApplication_DocumentOpened);
                application.ControlledApplication.DocumentCreated += new EventHandler<DocumentCreatedEventArgs>(ControlledApplication_DocumentCreated);

                //Create updater instance and register
                var updater = new ConduitUpdater(application.ActiveAddInId);
                // Registered as optional, so a model changed where this add-in isn't loaded still
                // opens without an updater warning.
                UpdaterRegistry.RegisterUpdater(updater, true);

                //Create filter to only trigger updater on changes to Conduit
                var filter = new ElementClassFilter(typeof(Conduit));

                //Conduit Updater added to trigger when parameter changes are made to conduit and when conduit is added
                UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)));
                // Editing the type comments of a conduit type also triggers the updater, besides
                // changes to diameter and newly added conduit. The type comments live on the type.
                UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), new ElementClassFilter(typeof(ConduitType)), Element.GetChangeTypeParameter(new ElementId(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)));
                // Additions trigger too, so a newly placed conduit gets its values at once. With
                // the two triggers above, these are the only changes the updater sees.
                UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeElementAddition());

                // The schema is built once per session, and only when Lookup finds none, for
                // example one already loaded from a document that carries it.
                var schema = Schema.Lookup(new Guid(ExtensibleStorage.SchemaGuid));
                if (schema is null)
                {
                    var builder = new SchemaBuilder(new Guid(ExtensibleStorage.SchemaGuid));
                    builder.SetSchemaName(ExtensibleStorage.SchemaName);
                    // Vendor access limits reading and writing of this storage to add-ins that
                    // have the vendor id set below.
                    builder.SetReadAccessLevel(AccessLevel.Vendor);
                    builder.SetWriteAccessLevel(AccessLevel.Vendor);
                    builder.SetVendorId(ExtensibleStorage.VendorId);

                    // The single string field holds the trade JSON that GetTrade reads back.
                    builder.AddSimpleField(ExtensibleStorage.TradeDataFieldName, typeof(string));
                    builder.Finish();
                }

                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // If startup fails, the updater is unregistered by its fixed id so that no partly
                // set up updater stays active.
                var updater = new ConduitUpdater(application.ActiveAddInId);
                if (updater != null)
                {
                    UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId());
                }

                Message.ShowError(exception.Message, exception.GetExceptionInfo());
                Logger.LogException(exception);

                return Result.Failed;
            }
        }

        /// <summary>
        /// Family documents are skipped because the parameters are bound to the Conduit category of
        /// a project. A null document or a sender that is not an Application ends the handler
        /// without any message.
        /// </summary>
        private void ControlledApplication_DocumentCreated(object sender, DocumentCreatedEventArgs args)
        {
            try
            {
                var document = args.Document;
                if (document is null)
                    return;

                if (!document.IsFamilyDocument)
                {
                    // The raising Application is needed because it owns the shared parameter file
                    // setting and the binding factory.
                    var application = sender as Application;
                    if (application is null)
                        return;

                    //Adds shared parameter "Trade Data" shared parameter to model if it does not exist
                    if (!application.SharedParameterValidation(document))
                    {
                        // False means validation threw and the exception was already logged. The
                        // user sees only this generic message.
                        Message.ShowError("Something wrong with Telvino shared parameters");
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                Message.ShowError(exception.Message, exception.GetExceptionInfo());
            }
        }

        /// <summary>
        /// Same steps as DocumentCreated, so both new and existing projects get the parameters.
        /// </summary>
        private void ControlledApplication_DocumentOpened(object sender, DocumentOpenedEventArgs args)
        {
            try
            {
                var document = args.Document;
                if (document is null)
                    return;

                if (!document.IsFamilyDocument)
                {
                    var application = sender as Application;
                    if (application is null)
                        return;

                    //Adds shared parameter "Trade Data" shared parameter to model if it does not exist
                    if (!application.SharedParameterValidation(document))
                    {
                        Message.ShowError("Something wrong with Telvino shared parameters");
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                Message.ShowError(exception.Message, exception.GetExceptionInfo());
            }
        }
    }

    //Updater Class for changes made to Conduit
    internal class ConduitUpdater : IUpdater
    {
        /// <summary>
        /// These fields are static and shared by every instance. Each constructor call overwrites
        /// them, and the fixed GUID gives the same UpdaterId for the same add-in id.
        /// </summary>
        static AddInId addInId = null;
        static UpdaterId updaterId = null;

        //Constructor binds UpdaterID to System GUID
        public ConduitUpdater(AddInId id)
        {
            addInId = id;
            // A fixed GUID keeps the id stable across constructions and sessions, and OnShutdown
            // depends on that.
            updaterId = new UpdaterId(addInId, new Guid(/*ADDIN_GUID*/"6019A758-493C-4918-921B-74EA920AF2F5"));
        }

        /*
         * IUpdater method definitions
         */
        public String GetAdditionalInformation()
        {
            return "Conduit Updater";
        }

        public ChangePriority GetChangePriority()
        {
            // This priority places the updater with the MEP accessory, fitting, segment and wire
            // updaters in the execution order.
            return ChangePriority.MEPAccessoriesFittingsSegmentsWires;
        }

        public UpdaterId GetUpdaterId()
        {
            return updaterId;
        }

        public string GetUpdaterName()
        {
            return "Conduit Updater";
        }

        //Sets Part Number and Trade Size on added and changed conduit, and on the conduits of a changed type, from the trade data of its type
        public void Execute(UpdaterData data)
        {
            // Runs inside Revit's updater transaction. Exceptions are caught and logged, so a
            // failure does not undo the user's change, and conduits handled before the failure
            // keep their new values.
            try
            {
                var document = data.GetDocument();
                // If the schema is null, GetTrade returns null and every affected conduit gets the
                // undefined value.
                var schema = Schema.Lookup(new Guid(ExtensibleStorage.SchemaGuid));
                // The ids mix conduits from the addition and diameter triggers with conduit types
                // from the type comments trigger.
                var changedIds = data.GetAddedElementIds().Concat(data.GetModifiedElementIds()).ToList();
                // A changed conduit type stands for the conduits of that type.
                var conduitsOfChangedTypes = new FilteredElementCollector(document).OfClass(typeof(Conduit))
                    .Where(c => changedIds.Contains(c.GetTypeId())).Select(c => c.Id);

                foreach (var id in changedIds.Concat(conduitsOfChangedTypes))
                {
                    // Conduit type ids and any other non-conduit ids are skipped here; only their
                    // conduits, found above, are written.
                    if (document.GetElement(id) is not Conduit conduit)
                        continue;

                    // The size whose trade size matches the conduit diameter (feet, as inches)
                    // gives both values; a conduit without a matching size gets the undefined value.
                    var size = GetTrade(document, conduit, schema)?.Sizes?.FirstOrDefault(s => Math.Abs(s.Size - conduit.Diameter * 12) < 1e-6);

                    // If the parameter is not bound to the conduit, get_Parameter gives null and
                    // Set is skipped.
                    conduit.get_Parameter(SharedParameters.PartNumberGuid)?.Set(size?.Code ?? SharedParameters.UndefinedValue);
                    // The label comes from the ToString of the concrete ConduitSize or CableSize
                    // that the converter chose.
                    conduit.get_Parameter(SharedParameters.TradeSizeGuid)?.Set(size?.ToString() ?? SharedParameters.UndefinedValue);
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
        }

        //Reads the trade stored on the conduit type in the trade data field of the schema
        private static ElectricalTradeBase GetTrade(Document document, Conduit conduit, Schema schema)
        {
            // Trade data is read from the conduit's type, so every conduit of one type draws on
            // the same list of sizes.
            if (schema is null || document.GetElement(conduit.GetTypeId()) is not ElementType type)
                return null;

            // Null or invalid means the type never had trade data written under this schema.
            var entity = type.GetEntity(schema);
            if (entity is null || !entity.IsValid())
                return null;

            var tradeData = entity.Get<string>(ExtensibleStorage.TradeDataFieldName);
            if (string.IsNullOrEmpty(tradeData))
                return null;

            // The converter decides which concrete size class each size object becomes. Malformed
            // JSON throws, and the catch in Execute ends the whole run.
            return JsonConvert.DeserializeObject<ElectricalTradeBase>(tradeData, new TradeSizeConverter());
        }
    }

    //Reads a trade size as a cable size when it carries a trade size label, else as a conduit size
    internal class TradeSizeConverter : JsonConverter<TradeSizeBase>
    {
        /// <summary>
        /// Because CanWrite is false, Newtonsoft never calls WriteJson when serializing, so that
        /// throw is reached only by a direct call.
        /// </summary>
        public override bool CanWrite => false;

        public override TradeSizeBase ReadJson(JsonReader reader, Type objectType, TradeSizeBase existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The whole object is loaded first so that the TradeSize key can be checked before a
            // type is chosen.
            var size = JObject.Load(reader);
            var tradeSize = size.Value<string>("TradeSize");

            // Example: {"Code":"A","Size":0.75} becomes a ConduitSize. The same object with
            // "TradeSize":"B" becomes a CableSize. A TradeSize of JSON null also reads as null,
            // which gives a conduit size.
            return tradeSize is null
                ? new ConduitSize(size.Value<string>("Code"), size.Value<double>("Size"))
                : new CableSize(size.Value<string>("Code"), size.Value<double>("Size"), tradeSize);
        }

        public override void WriteJson(JsonWriter writer, TradeSizeBase value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Helpers for the shared parameter file and for document bindings. Only
    /// SharedParameterValidation is reachable from outside.
    /// </summary>
    internal static class ExtensionMethods
    {
        //Create shared parameter
        private static Definition CreateSharedParameter(this Autodesk.Revit.ApplicationServices.Application app, string name, string group, Guid guid, ForgeTypeId type, bool userModifiable = true, bool visible = true)
        {
            // OpenSharedParameterFile gives null when no file is set. In that case an empty file
            // is created at the plugin path, the application is pointed at it, and the file is
            // opened again.
            var spf = app.OpenSharedParameterFile();

            if (spf is null)
            {
                using (var fs = File.Create(Path.Combine(UIResources.TelvinoPath, SharedParameters.SharedParameterFile)))
                {
                    app.SharedParametersFilename = fs.Name;
                    spf = app.OpenSharedParameterFile();
                }
            }

            var dg = spf.Groups.get_Item(group);
            if (dg is null)
            {
                dg = spf.Groups.Create(group);
            }

            var sd = dg.Definitions.get_Item(name);
            if (sd is not null)
            {
                // An existing definition is reused only when both name and GUID match. Otherwise a
                // new definition is created from the arguments.
                if (sd is ExternalDefinition ed && ed.GUID == guid)
                {
                    return sd;
                }
            }

            //Recreates shared parameter definition if it does not exist or if it's incorrect
            var eo = new ExternalDefinitionCreationOptions(name, type)
            {
                GUID = guid,
                UserModifiable = userModifiable,
                Visible = visible,
            };

            sd = dg.Definitions.Create(eo);
            return sd;
        }

        private static bool DoesSharedParameterFileExist(this Autodesk.Revit.ApplicationServices.Application application)
        {
            // Checks the fixed plugin path, whichever file the application currently points to.
            return File.Exists(Path.Combine(UIResources.TelvinoPath, SharedParameters.SharedParameterFile));
        }

        private static bool DoesDefinitionGroupExist(this DefinitionFile file, string name, out DefinitionGroup group)
        {
            group = file.Groups.get_Item(name);

            return group is not null;
        }

        private static bool DoesSharedParameterExist(this DefinitionFile file, ExternalDefinitionCreationOptions options, out ExternalDefinition definition)
        {
            // Every group is searched by GUID and the first match is returned. A definition found
            // in another group is returned too, and then fails IsValid on its owner group.
            foreach (DefinitionGroup def in file.Groups)
            {
                definition = def.Definitions.Where(d => d is ExternalDefinition).Cast<ExternalDefinition>().FirstOrDefault(ed => ed.GUID == options.GUID);

                if (definition is not null)
                {
                    return true;
                }
            }

            definition = null;
            return false;
        }

        private static void ResetSharedParameterItems(this Autodesk.Revit.ApplicationServices.Application application, out DefinitionFile file, out DefinitionGroup group)
        {
            // The file is reopened after its text was rewritten, so the file and group handed back
            // reflect the new content. The group is found again by name.
            file = application.OpenSharedParameterFile();
            group = file.Groups.get_Item(SharedParameters.Group);
        }

        private static bool IsValid(this ExternalDefinition definition, DefinitionGroup ownerGroup, ExternalDefinitionCreationOptions options)
        {
            // All seven properties must match the options. Any difference makes the caller strip
            // the definition and create it again.
            return definition.OwnerGroup.Name == ownerGroup.Name &&
                definition.Name == options.Name &&
                definition.GUID == options.GUID &&
                definition.HideWhenNoValue == options.HideWhenNoValue &&
                definition.UserModifiable == options.UserModifiable &&
                definition.Visible == options.Visible &&
                definition.GetDataType() == options.GetDataType();
        }

        private static DefinitionFile CreateSharedParameterFile(this Autodesk.Revit.ApplicationServices.Application application, string file)
        {
            // The file is created empty and its stream closed before Revit is pointed at it and
            // opens it.
            using (var fs = File.Create(file))
            {
                application.SharedParametersFilename = fs.Name;
            }

            return application.OpenSharedParameterFile();
        }

        private static void RemoveSharedParameter(this DefinitionFile file, Guid guid)
        {
            // Rewrites the file without each line that contains the GUID in its default lowercase
            // hyphenated form. The match is case-sensitive, and other lines stay as they are.
            File.WriteAllLines(file.Filename, File.ReadLines(file.Filename).Where(l => !l.Contains(guid.ToString())).ToList());
        }

        private static bool RemoveExternalDefinition(this Document document, ExternalDefinitionCreationOptions options)
        {
            var binding = document.ParameterBindings;
            var iterator = binding.ForwardIterator();

            iterator.Reset();
            // Removes the first binding whose definition belongs to a shared parameter element
            // with the given GUID, and returns false when none matches.
            while (iterator.MoveNext())
            {
                var definition = iterator.Key as InternalDefinition;

                var parameterElement = document.GetElement(definition?.Id) as SharedParameterElement;

                if (parameterElement is not null)
                {
                    if (parameterElement.GuidValue == options.GUID)
                    {
                        return binding.Remove(definition);
                    }
                }
            }

            return false;
        }

        private static bool DoesSharedParameterElementExist(this Document document, Guid guid, out SharedParameterElement parameterElement)
        {
            parameterElement = SharedParameterElement.Lookup(document, guid);

            return parameterElement is not null;
        }

        private static bool DoesInternalDefinitionExist(this Document document, Guid guid, out InternalDefinition definition)
        {
            var iterator = document.ParameterBindings.ForwardIterator();

            iterator.Reset();
            // Returns the bound definition for the GUID, with the out value null when no binding
            // matches.
            while (iterator.MoveNext())
            {
                definition = iterator.Key as InternalDefinition;

                if (document.GetElement(definition?.Id) is SharedParameterElement parameterElement)
                {
                    if (parameterElement.GuidValue == guid)
                    {
                        return true;
                    }
                }
            }

            definition = null;

            return false;
        }

        private static bool RemoveExternalDefinition(this Document document, SharedParameterElement parameterElement)
        {
            // Because of the short-circuit, the element is deleted only after its binding was
            // removed. True means both steps happened.
            return document.ParameterBindings.Remove(parameterElement.GetDefinition()) &&
                document.Delete(parameterElement.Id).Count != 0;
        }

        //Methods for creating group
        private static ExternalDefinition CreateSharedParameter(this DefinitionGroup group, ExternalDefinitionCreationOptions options)
        {
            // The new definition's owner group is the group it is created in.
            return group.Definitions.Create(options) as ExternalDefinition;
        }

        private static DefinitionGroup CreateDefinitionGroup(this DefinitionFile file, string name)
        {
            return file.Groups.Create(name);
        }

        //Shared Parameter Validation
        public static bool SharedParameterValidation(this Autodesk.Revit.ApplicationServices.Application application, Document document)
        {
            // Binding changes happen inside one transaction. Edits to the shared parameter file
            // are file I/O, so a rollback does not undo them.
            try
            {
                //Transactions to create shared parameter
                using (Transaction transaction = new(document, "Shared Parameter Validation"))
                {
                    // The work runs only when the transaction actually started.
                    if (transaction.Start("Start") == TransactionStatus.Started)
                    {
                        // The application-wide file setting is changed below, so the user's file
                        // is saved to restore it afterwards.
                        var originalSharedParameterFile = application.SharedParametersFilename;

                        try
                        {
                            var targetSharedParameterFile = Path.Combine(UIResources.TelvinoPath, SharedParameters.SharedParameterFile);

                            // The file is created only when it is missing; an existing file keeps
                            // its definitions.
                            if (!DoesSharedParameterFileExist(application))
                            {
                                CreateSharedParameterFile(application, targetSharedParameterFile);
                            }

                            // From here on every definition is read from and written to the
                            // plugin's file.
                            application.SharedParametersFilename = targetSharedParameterFile;

                            var file = application.OpenSharedParameterFile();

                            if (!DoesDefinitionGroupExist(file, SharedParameters.Group, out var group))
                            {
                                group = CreateDefinitionGroup(file, SharedParameters.Group);
                            }

                            // Bindings are instance bindings on the Conduit category only, which
                            // is where Execute writes the values.
                            var cs = new CategorySet();
                            cs.Insert(document.Settings.Categories.get_Item(BuiltInCategory.OST_Conduit));

                            var definitionInstanceBinding = application.Create.NewInstanceBinding(cs);

                            var sharedParameters = new List<SharedParameter>();

                            // The parameter list is embedded as JSON bytes. Each entry supplies a
                            // GUID and the options used to create and check its definition.
                            using var memory = new MemoryStream(SharedParameters.SharedParameterData);
                            using var reader = new StreamReader(memory);

                            sharedParameters = JsonConvert.DeserializeObject<List<SharedParameter>>(reader.ReadToEnd());

                            //Ensure shared parameter exists under the plugin's shared parameter group and is bound to conduit
                            foreach (var sharedParameter in sharedParameters)
                            {
                                var options = sharedParameter.GetOptions();

                                // Three outcomes: a missing definition is created in the plugin
                                // group, a matching one is kept, and one that differs is removed
                                // from the file text and created again.
                                if (!DoesSharedParameterExist(file, options, out var definition))
                                {
                                    definition = CreateSharedParameter(group, options);
                                }
                                else if (definition is not null && !IsValid(definition, group, options))
                                {
                                    RemoveSharedParameter(file, definition.GUID);
                                    // After the text edit, the file and group objects are stale,
                                    // so both are reopened before the definition is created again.
                                    ResetSharedParameterItems(application, out file, out group);

                                    //Create shared parameter definition again
                                    definition = CreateSharedParameter(group, options);
                                }

                                // An element that exists but does not hide when empty has its
                                // binding and element removed, and the file definition is bound in
                                // their place. A missing element is simply bound. An element that
                                // already hides when empty is left as it is.
                                if (DoesSharedParameterElementExist(document, sharedParameter.Guid, out var parameterElement) &&
                                    !parameterElement.ShouldHideWhenNoValue())
                                {
                                    //Remove existing shared parameter element
                                    if (DoesInternalDefinitionExist(document, sharedParameter.Guid, out var internalDefinition))
                                    {
                                        document.ParameterBindings.Remove(internalDefinition);
                                    }

                                    document.Delete(parameterElement.Id);
                                    // The new binding is placed under Identity Data.
                                    document.ParameterBindings.Insert(definition, definitionInstanceBinding, GroupTypeId.IdentityData);
                                }
                                else if (!DoesSharedParameterElementExist(document, sharedParameter.Guid, out parameterElement))
                                {
                                    document.ParameterBindings.Insert(definition, definitionInstanceBinding, GroupTypeId.IdentityData);
                                }
                            }

                            // The setting is restored only when one was set before. Otherwise the
                            // application keeps pointing at the plugin's file.
                            if (!string.IsNullOrEmpty(originalSharedParameterFile))
                            {
                                application.SharedParametersFilename = originalSharedParameterFile;
                            }
                        }
                        catch (Exception)
                        {
                            // The setting is restored and the exception rethrown. The outer catch
                            // then logs it, and the transaction, disposed without a commit, rolls
                            // back the binding changes.
                            if (!string.IsNullOrEmpty(originalSharedParameterFile))
                            {
                                application.SharedParametersFilename = originalSharedParameterFile;
                            }

                            throw;
                        }
                    }

                    // Commits the binding changes made for every listed parameter.
                    transaction.Commit();
                }

                return true;
            }
            catch (Exception exception)
            {
                // Any failure is logged and reported as false, which the document event handlers
                // turn into an error message.
                Logger.LogException(exception);
                return false;
            }
        }
    }
}

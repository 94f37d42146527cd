/*
 * Holds the family-library state that the whole UI shares, in static caches that are built on
 * first use. It reads server library items from a JSON list whose URL is picked by region and
 * version, and reads local and user library items from JSON files. From these it builds a merged
 * current state, a four-level selection tree and the flat list of loaded families. Every cache
 * property with a backing field builds its value on first read and keeps it until a reset method
 * sets that field to null, so the next read rebuilds it from its sources. After a selection,
 * callers can adjust the current state, write it back to JSON and prune the storage folder, while
 * templates and reference documents come from HTTP endpoints built from resource variables.
 */
using Telvino.Update.Activation;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.MessageAndLoggingServices.Messages;
using Telvino.Update.UI.Handlers;
using Telvino.Update.UI.Models;
using Telvino.Update.UI.ViewModels;
using Telvino.Update.Plugin.Events;
using Telvino.Update.SharedResources;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Authorization = Telvino.Update.Activation.Authorization;

namespace Telvino.Update.UI.Data
{
    /// <summary>
    /// Every member is static, so the struct serves only as a holder of shared state, and instances
    /// carry nothing.
    /// </summary>
    public struct DataSource
    {
        public const string UserLibraryName = "My Library";
        /// <summary>
        /// Raised with a null sender so that bindings on static properties can refresh. Within this
        /// type it is raised only from FullApplicationStateReset, for LoadedFamilyItems.
        /// </summary>
        public static event PropertyChangedEventHandler StaticPropertyChanged;
        /// <summary>
        /// Backing fields for the lazy caches: null means "not built yet", so any reset that
        /// assigns null makes the matching property rebuild on its next read.
        /// </summary>
        static IEnumerable<LibraryItem> _libraryItemsFromServer = null,
                                        _localLibraryItems = null;
        static ICollection<LibraryItem> _currentStateLibraryItems = null;
        static List<UserLibraryItem> _localUserLibraryItems = null;
        static List<FamilyTreeViewItem> _familyTreeViewItems = null;
        /// <summary>
        /// While non-null, the names in this list decide IsFavorite in the current state and in the
        /// user library JSON. While null, favorite flags come from the local JSON instead.
        /// </summary>
        public static List<FamilyItem> _favoriteFamilies;
        /// <summary>
        /// An observable collection, so that bound lists see the in-place Add and Remove calls made
        /// by UserLocalLibraryRelatedFieldReset.
        /// </summary>
        static ObservableCollection<FamilyItem> _loadedFamilyItems = null;

        /// <summary>
        /// _token is read from this source once, when the type initializes, and is the token passed
        /// to the template request.
        /// </summary>
        public static CancellationTokenSource _source = new();
        public static CancellationToken _token = _source.Token;

        // Additional fields for Hanger Configurator Page
        public static HangerConfiguratorPageViewModel _hangerConfiguratorPageViewModel = null;

        /// <summary>
        /// GetLibraryItemsFromServer returns an empty list on any failure, and that non-null empty
        /// list is cached. A failed fetch is therefore not retried until a reset clears the field.
        /// </summary>
        private static IEnumerable<LibraryItem> LibraryItemsFromServer
        {
            get
            {
                if (_libraryItemsFromServer == null)
                    _libraryItemsFromServer = GetLibraryItemsFromServer();

                return _libraryItemsFromServer;
            }
        }

        /// <summary>
        /// A missing or unreadable file yields an empty list, which stays cached until a reset.
        /// </summary>
        private static IEnumerable<LibraryItem> LocalLibraryItems
        {
            get
            {
                if (_localLibraryItems == null)
                    _localLibraryItems = GetLocalLibraryItems();

                return _localLibraryItems;
            }
        }

        /// <summary>
        /// Built once per reset cycle, so IsLoaded changes made by AdjustCurrentStateLibraryItems
        /// stay on these same objects until the next reset. They are what
        /// UpdateLocalLibraryItemsJson writes.
        /// </summary>
        public static ICollection<LibraryItem> CurrentStateLibraryItems
        {
            get
            {
                if (_currentStateLibraryItems == null)
                    _currentStateLibraryItems = GetCurrentStateLibraryItems();

                return _currentStateLibraryItems;
            }
        }

        /// <summary>
        /// The list is returned as the cached instance itself, so ForEach updates made by callers,
        /// such as favorite flags, change the cache directly.
        /// </summary>
        public static List<UserLibraryItem> LocalUserLibraryItems
        {
            get
            {
                if (_localUserLibraryItems == null)
                    _localUserLibraryItems = GetLocalUserLibraryItems();

                return _localUserLibraryItems;
            }
        }

        /// <summary>
        /// Reading the tree reads CurrentStateLibraryItems first, which may in turn trigger the
        /// server request and the local file read.
        /// </summary>
        public static List<FamilyTreeViewItem> FamilyTreeViewItems
        {
            get
            {
                if (_familyTreeViewItems == null)
                    _familyTreeViewItems = GetFamilyTreeViewItems();

                return _familyTreeViewItems;
            }
        }

        public static ObservableCollection<FamilyItem> LoadedFamilyItems
        {
            get
            {
                if (_loadedFamilyItems == null)
                {
                    _loadedFamilyItems = GetLoadedFamilyItems();
                    // Building the loaded list clears the server, local, current-state and tree
                    // caches. Those are then rebuilt from fresh sources on their next read,
                    // including the local file just read here.
                    FamilyTreeViewRelatedFieldsReset();
                }
                return _loadedFamilyItems;
            }
        }

        /// <summary>
        /// Not cached: each read of this property sends a new HTTP request. The empty list is
        /// substituted only when GetTemplates returns false, that is, when the request threw;
        /// otherwise its output value is returned as is.
        /// </summary>
        public static ICollection<TemplateItem> Templates
        {
            get
            {
                if (!GetTemplates(Authorization.VersionNumber, Authorization.Region, 
                                  out ICollection<TemplateItem> response, _token))
                {
                    return new List<TemplateItem>();
                }
                else
                    return response;
            }
        }

        /// <summary>
        /// Leaves the user library and loaded-family caches in place, unlike
        /// FullApplicationStateReset.
        /// </summary>
        public static void FamilyTreeViewRelatedFieldsReset()
        {
            _libraryItemsFromServer = null;
            _localLibraryItems = null;
            _currentStateLibraryItems = null;
            _familyTreeViewItems = null;
        }

        /// <summary>
        /// Clears all six caches and then raises the change for LoadedFamilyItems. A bound view
        /// that re-reads it rebuilds the loaded list, and that getter clears the four tree-related
        /// caches once more. The method returns true in every case.
        /// </summary>
        public static bool FullApplicationStateReset()
        {
            _libraryItemsFromServer = null;
            _localLibraryItems = null;
            _currentStateLibraryItems = null;
            _localUserLibraryItems = null;
            _familyTreeViewItems = null;
            _loadedFamilyItems = null;
            NotifyStaticPropertyChanged(nameof(LoadedFamilyItems));
            return true;
        }

        /// <summary>
        /// Re-reads the user library JSON and merges it into the existing loaded list. The code
        /// reads _loadedFamilyItems directly rather than through its property, so LoadedFamilyItems
        /// must have been built before this is called.
        /// </summary>
        public static void UserLocalLibraryRelatedFieldReset()
        {
            _localUserLibraryItems = null;
            foreach (UserLibraryItem uli in LocalUserLibraryItems)
            {
                // Matching on RfaFilePath makes a re-read replace an entry instead of adding a
                // second copy of the same user family.
                var existedItem = _loadedFamilyItems.FirstOrDefault(fi => fi.RfaFilePath == uli.RfaFilePath);

                if (existedItem != null)
                {
                    _loadedFamilyItems.Remove(existedItem);
                }

                // The null arguments fill the category, category type, subtype, diameter type and
                // text, CSV and PDF link slots, which user items don't have.
                _loadedFamilyItems.Add(new FamilyItem(
                    uli.Id,
                    uli.Name,
                    uli.FamilyType,
                    uli.SystemType,
                    null,
                    null,
                    null,
                    null,
                    uli.RfaFilePath,
                    null,
                    null,
                    null,
                    uli.PreviewImagePath,
                    uli.PreviewImageLink,
                    uli.IsFavorite));
            }
        }

        /// <summary>
        /// Returns false when no configurator view model has been stored in the field. Otherwise it
        /// asks that view model to reset its hanger file path and returns true.
        /// </summary>
        public static bool HangerConfiguratorStateReset()
        {
            if (_hangerConfiguratorPageViewModel == null)
            {
                return false;
            }

            _hangerConfiguratorPageViewModel.ResetHangerFilePath();

            return true;
        }

        /// <summary>
        /// Finds the region entry named by CurrentRegion, then that region's config entry named by
        /// VersionNumber, and downloads the JSON library list at that config's libraryConfig URL.
        /// Any failure shows an error and leaves the empty list as the result.
        /// </summary>
        private static IEnumerable<LibraryItem> GetLibraryItemsFromServer()
        {
            IEnumerable<LibraryItem> libraryItems = new List<LibraryItem>();

            try
            {
                dynamic region = Authorization.Regions
                                              .FirstOrDefault(r => r.name == Authorization.CurrentRegion);

                // If no region matches, region is null and this member access throws. The catch
                // below then shows that exception's message.
                List<dynamic> regionConfigs = new List<dynamic>(region.configs);

                dynamic regionConfig = regionConfigs.FirstOrDefault(c => c.name == Authorization.VersionNumber);

                // For example, version "5.1" with configs named "5.0" and "default" uses the
                // "default" entry's libraryConfig. If there is no "default" entry either, First
                // throws.
                string configURI = regionConfig != null
                    ? regionConfig.libraryConfig
                    : regionConfigs.First(c => c.name == "default").libraryConfig;

                // A relative or malformed URL only logs a message, and the result stays the empty
                // list.
                if (Uri.TryCreate(configURI, UriKind.Absolute, out Uri configUri))
                {
                    // The request is synchronous. The three using blocks dispose the JSON reader,
                    // the stream reader and the response stream in reverse order of creation.
                    using (Stream stream = WebRequest.Create(configUri).GetResponse().GetResponseStream())
                    using (StreamReader streamReader = new StreamReader(stream))
                    using (JsonReader jsonReader = new JsonTextReader(streamReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        var res = serializer.Deserialize<ICollection<LibraryItem>>(jsonReader);

                        // A JSON body of null deserializes to null, which keeps the empty list
                        // rather than returning null.
                        if (res != null)
                            libraryItems = res;
                    }
                }
                else
                    Logger.LogMessage($"Cannot create a Uri object from given URL.");
            }
            catch (Exception ex)
            {
                // Network failures get a connection hint without logging. Every other exception
                // shows its raw message and is logged.
                if (ex is WebException || ex is System.Net.WebSockets.WebSocketException)
                    Message.ShowError("Unable to get list of families.\nPlease check your internet connection.");
                else
                {
                    Message.ShowError(ex.Message);
                    Logger.LogException(ex);
                }
            }
            return libraryItems;
        }

        /// <summary>
        /// Reads the library list stored for Authorization.Region. A missing file returns the empty
        /// list without any message, while read or parse errors are shown and logged.
        /// </summary>
        private static IEnumerable<LibraryItem> GetLocalLibraryItems()
        {
            IEnumerable<LibraryItem> libraryItems = new List<LibraryItem>();

            if (File.Exists(UIResources.RegionFamilyStorageConfigPath(Authorization.Region)))
            {
                try
                {
                    using (StreamReader stream = new StreamReader(UIResources.RegionFamilyStorageConfigPath(Authorization.Region)))
                    using (JsonReader jsonReader = new JsonTextReader(stream))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        var res = serializer.Deserialize<ICollection<LibraryItem>>(jsonReader);

                        if (res != null)
                            libraryItems = res;
                    }
                }
                catch (Exception ex)
                {
                    Message.ShowError(ex.Message);
                    Logger.LogException(ex);
                }
            }
            return libraryItems;
        }

        /// <summary>
        /// Same pattern as GetLocalLibraryItems, but the path is built with
        /// UserLibraryAfixUsedAsRegion and deserialization goes through UserLibraryItemConverter.
        /// The result is a List so callers can use ForEach and mutate it.
        /// </summary>
        private static List<UserLibraryItem> GetLocalUserLibraryItems()
        {
            List<UserLibraryItem> userLibraryItems = new List<UserLibraryItem>();

            if (File.Exists(UIResources.RegionFamilyStorageConfigPath(Authorization.UserLibraryAfixUsedAsRegion)))
            {
                try
                {
                    using (StreamReader stream = new StreamReader(UIResources.RegionFamilyStorageConfigPath(Authorization.UserLibraryAfixUsedAsRegion)))
                    using (JsonReader jsonReader = new JsonTextReader(stream))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Converters.Add(new UserLibraryItemConverter());
                        var res = serializer.Deserialize<ICollection<UserLibraryItem>>(jsonReader);

                        if (res != null)
                            userLibraryItems = res.ToList();
                    }
                }
                catch (Exception ex)
                {
                    Message.ShowError(ex.Message);
                    Logger.LogException(ex);
                }
            }
            return userLibraryItems;
        }

        /// <summary>
        /// The list is held by reference, so later changes the caller makes to it are seen by
        /// favorite lookups. No cache is cleared here, so current-state favorites only follow after
        /// a rebuild.
        /// </summary>
        public static void SetFavoriteFamilies(List<FamilyItem> favoriteFamilies)
        {
            _favoriteFamilies = favoriteFamilies;
        }

        /// <summary>
        /// When activation verifies as both allowed and activated, the result is clones of the
        /// server items merged with local flags. Otherwise the result is the local items alone. The
        /// method blocks on the verification result.
        /// </summary>
        public static ICollection<LibraryItem> GetCurrentStateLibraryItems()
        {
            var (allowed, activated) = Authorization.GetInstance().VerifyActivation(false).Result;
            if (allowed & activated)
            {
                // Cloning keeps the cached server list unchanged, so each rebuild starts again
                // from the server's own flags.
                return LibraryItemsFromServer
                    .ToList()
                    .ConvertAll(li => (li.Clone() as LibraryItem))
                    .Select(incomingServerLibraryItem =>
                     {
                         // Each server item is matched against the local list with
                         // LibraryItem.Equals by a linear search. With n server items and m local
                         // items, that is up to n × m comparisons.
                         var localLibraryItem = LocalLibraryItems
                             .FirstOrDefault(lli => incomingServerLibraryItem.Equals(lli));

                         if (localLibraryItem != null)
                         {
                             // Loaded state always comes from the local file. Favorites come from
                             // _favoriteFamilies by Name when it is set, and from the local file
                             // otherwise.
                             incomingServerLibraryItem.IsLoaded = localLibraryItem.IsLoaded;

                             if (_favoriteFamilies != null)
                             {
                                 incomingServerLibraryItem.IsFavorite = _favoriteFamilies
                                                                              .FindIndex(f => f.Name == incomingServerLibraryItem.Name) >= 0;
                             }
                             else
                             {
                                 incomingServerLibraryItem.IsFavorite = localLibraryItem.IsFavorite;
                             }
                         }
                         else
                         {
                             // An item unknown locally is not loaded, and its IsFavorite stays
                             // whatever the cloned server item carried.
                             incomingServerLibraryItem.IsLoaded = false;
                         }
                         return incomingServerLibraryItem;
                     })
                    .ToList();
            }

            // The new list holds the same objects as the LocalLibraryItems cache, so favorite
            // flags set below also change those cached objects.
            List<LibraryItem> libraryItems = new List<LibraryItem>(LocalLibraryItems);

            foreach (LibraryItem newLocalLibItem in libraryItems)
            {
                if (_favoriteFamilies != null)
                {
                    newLocalLibItem.IsFavorite = _favoriteFamilies.FindIndex(f => f.Name == newLocalLibItem.Name) >= 0;
                }
            }

            return libraryItems;
        }

        /// <summary>
        /// Builds the flat list of families shown as loaded, from the local file rather than the
        /// current state. A loaded System family with exactly one type gives one entry with no
        /// diameter type. Every other loaded item gives one entry per type string, so a hanger with
        /// types "M8", "M10" and "M12" becomes three entries that share one Id. Every user library
        /// item is appended at the end.
        /// </summary>
        static ObservableCollection<FamilyItem> GetLoadedFamilyItems()
        {
            ObservableCollection<FamilyItem> loadedFamilyItems = new ObservableCollection<FamilyItem>();

            foreach (LibraryItem li in LocalLibraryItems)
            {
                if (li.IsLoaded == true)
                {
                    if (li.Types.Length == 1 && li.FamilyType == FamilyType.System)
                    {
                        // Adding Loaded Library Items
                        loadedFamilyItems.Add(new FamilyItem(
                            li.Id,
                            li.Name,
                            li.FamilyType,
                            li.SystemType,
                            li.Category,
                            li.CategoryType,
                            li.CategorySubtype,
                            null, // DiameterType
                            li.RfaFileLink,
                            li.TxtFileLink,
                            li.CsvFileLink,
                            li.PdfFileLink,
                            li.PreviewImageLink,
                            null, // PreviewImagePath
                            li.IsFavorite,
                            li.Fittings,
                            li.RefDocuments));
                    }
                    else
                    {
                        // A loaded item whose Types array is empty adds nothing. A System family
                        // with two or more types also lands here and gets one entry per type.
                        foreach (string type in li.Types)
                        {
                            // Adding Hangers Library Items
                            loadedFamilyItems.Add(new FamilyItem(
                                li.Id,
                                li.Name,
                                li.FamilyType,
                                li.SystemType,
                                li.Category,
                                li.CategoryType,
                                li.CategorySubtype,
                                type, // DiameterType
                                li.RfaFileLink,
                                li.TxtFileLink,
                                li.CsvFileLink,
                                li.PdfFileLink,
                                li.PreviewImageLink,
                                null,
                                li.IsFavorite,
                                li.Fittings,
                                li.RefDocuments));
                        }
                    }
                }
            }

            // Adding User's Library Items
            foreach (UserLibraryItem uli in LocalUserLibraryItems)
            {
                // User items fill only the slots they have: id, name, family and system type, the
                // RFA path and the two preview values, plus the favorite flag.
                loadedFamilyItems.Add(new FamilyItem(
                    uli.Id,
                    uli.Name,
                    uli.FamilyType,
                    uli.SystemType,
                    null,
                    null,
                    null,
                    null, // DiameterType
                    uli.RfaFilePath,
                    null,
                    null,
                    null,
                    uli.PreviewImagePath,
                    uli.PreviewImageLink,
                    uli.IsFavorite));
            }

            return loadedFamilyItems;
        }

        /// <summary>
        /// Builds a four-level tree from the current state: SystemType, then Category, then
        /// CategoryType, then each item's ToString text as a leaf with no children.
        /// GetLibraryItemsToDownload later walks these same four levels by name.
        /// </summary>
        static List<FamilyTreeViewItem> GetFamilyTreeViewItems()
        {
            List<FamilyTreeViewItem> familyTreeViewItems = (from li in CurrentStateLibraryItems
                                                            group li by li.SystemType into g1
                                                            select new FamilyTreeViewItem(g1.Key)
                                                            {
                                                                Children = (from g2 in (from li in g1
                                                                                        select new
                                                                                        {
                                                                                            li.Category,
                                                                                            li.CategoryType,
                                                                                            LibraryItemToString = li.ToString(),
                                                                                            li.IsLoaded
                                                                                        })
                                                                            group g2 by g2.Category into g2
                                                                            select new FamilyTreeViewItem(g2.Key)
                                                                            {
                                                                                Children = (from g3 in (from a in g2
                                                                                                        select new
                                                                                                        {
                                                                                                            a.CategoryType,
                                                                                                            a.LibraryItemToString,
                                                                                                            a.IsLoaded
                                                                                                        })
                                                                                            group g3 by g3.CategoryType into g3
                                                                                            select new FamilyTreeViewItem(g3.Key)
                                                                                            {
                                                                                                Children = (from g4 in (from a in g3
                                                                                                                        select new
                                                                                                                        {
                                                                                                                            a.LibraryItemToString,
                                                                                                                            a.IsLoaded
                                                                                                                        })
                                                                                                            group g4 by g4.LibraryItemToString into g4
                                                                                                            select new FamilyTreeViewItem(g4.Key)
                                                                                                            {
                                                                                                                // Items with the same text under the same branch
                                                                                                                // collapse into one leaf, which takes its checked
                                                                                                                // state from the first of them.
                                                                                                                IsChecked = g4.FirstOrDefault()?.IsLoaded ?? false,
                                                                                                                Children = new List<FamilyTreeViewItem>()
                                                                                                            }).ToList()
                                                                                            }).Select(tvi => { tvi.VerifyCheckState(); return tvi; }).ToList()
                                                                            }).Select(tvi => { tvi.VerifyCheckState(); return tvi; }).ToList()
                                                            }).Select(tvi => { tvi.VerifyCheckState(); return tvi; }).ToList();

            // Initialize every FamilyTreeViewItem Instance in
            // Categories
            foreach (FamilyTreeViewItem tvi in familyTreeViewItems)
            {
                // Initialize is called on the top-level nodes only, after the whole tree has been
                // built and its check states verified.
                tvi.Initialize();
            }

            return familyTreeViewItems;
        }

        /// <summary>
        /// For each checked leaf, this takes the first current-state item whose SystemType,
        /// Category, CategoryType and ToString match that leaf's path. It adds that item, then adds
        /// each of its fittings found by Id, and skips fitting ids that match nothing.
        /// </summary>
        public static ICollection<LibraryItem> GetLibraryItemsToDownload()
        {
            ICollection<LibraryItem> libraryItemsToDownload = new List<LibraryItem>();

            FamilyTreeViewItems.ForEach(tvi1 =>
            {
                tvi1.Children.ForEach(tvi2 =>
                {
                    tvi2.Children.ForEach(tvi3 =>
                    {
                        // A null IsChecked counts as unchecked, and only leaves at the fourth
                        // level are examined.
                        tvi3.Children.Where(tvi4 => tvi4.IsChecked ?? false)
                                     .ToList().ForEach(tvi =>
                        {
                            // GET LIBRARY ITEM
                            foreach (LibraryItem li in CurrentStateLibraryItems)
                            {
                                if (li.SystemType == tvi1.Name &&
                                    li.Category == tvi2.Name &&
                                    li.CategoryType == tvi3.Name &&
                                    li.ToString() == tvi.Name)
                                {
                                    libraryItemsToDownload.Add(li);

                                    // Add fitting if non-Null
                                    if (li.Fittings != null)
                                    {
                                        foreach (string id in li.Fittings)
                                        {
                                            var fitting = CurrentStateLibraryItems.FirstOrDefault(i => i.Id == id);

                                            if (fitting != null)
                                                libraryItemsToDownload.Add(fitting);
                                        }
                                    }

                                    // Stopping at the first match mirrors the tree, where items
                                    // with the same text share a single leaf.
                                    break;
                                }
                            }
                        });
                    });
                });
            });

            return libraryItemsToDownload;
        }

        /// <summary>
        /// Takes the first current-state item with the same Name as the given family and builds a
        /// request URL from the base URL variable, that item's relative storage URI and a function
        /// key. It returns the pending response, whose body ReadReferenceDocumentStream can parse.
        /// </summary>
        public static Task<WebResponse> GetReferenceDocuments(FamilyItem item)
        {
            List<ReferenceDocumentItem> refDocs = new List<ReferenceDocumentItem>();

            LibraryItem libraryItem = CurrentStateLibraryItems
                .Where(x => x.Name.Equals(item.Name))
                .FirstOrDefault();

            string refDocListGetterUrl = $"{Resource.GetVariable("AzureAPIBaseURL")}" +
                               $"/GetReferenceDocuments" +
                               $"?path={libraryItem.GetRelativeStorageUri()}" +
                               $"&code={Resource.GetVariable("GetReferenceDocumentsFunctionKey")}";

            var uriCreated = Uri.TryCreate(refDocListGetterUrl, UriKind.Absolute, out Uri uri);
            return WebRequest.Create(uri).GetResponseAsync();
        }

        /// <summary>
        /// Performs a blocking GET whose wait can be cancelled through token. A result of true
        /// means the request completed without throwing, and templates is filled only for a success
        /// status code. Any exception, cancellation included, is logged and gives false.
        /// </summary>
        public static bool GetTemplates(string version, string region, out ICollection<TemplateItem> templates, CancellationToken token)
        {
            templates = null;

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string url = $"{Resource.GetVariable("AzureAPIBaseURL")}" +
                                 $"/GetTemplates" +
                                 $"?region={region}" +
                                 $"&version={version}" +
                                 $"&code={Resource.GetVariable("GetTemplatesFunctionKey")}";

                    Uri templatesUri = new Uri(url);
                    HttpResponseMessage response = client.GetAsync(templatesUri, token).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        templates = JsonConvert.DeserializeObject<ICollection<TemplateItem>>(
                            response.Content.ReadAsStringAsync().Result);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// The body is a JSON array of link strings. Each link not ending in ".png" becomes a
        /// document, paired with the link whose file name equals its base name plus ".png",
        /// ignoring case. For example, ["docs/Guide.pdf", "docs/guide.PNG"] gives one document for
        /// Guide.pdf with preview docs/guide.PNG. A link with no matching image gets a null
        /// preview. Disposing the reader also disposes the given stream.
        /// </summary>
        public static ICollection<ReferenceDocumentItem> ReadReferenceDocumentStream(Stream referenceDocsStream)
        {
            List<ReferenceDocumentItem> documents = new List<ReferenceDocumentItem>();

            using (StreamReader streamReader = new StreamReader(referenceDocsStream))
            {
                string strContent = streamReader.ReadToEnd();

                List<string> references = JsonConvert.DeserializeObject<List<string>>(strContent);

                foreach (string link in references.Where(x => !Path.GetExtension(x).ToLower().Equals(".png")))
                {
                    documents.Add(new ReferenceDocumentItem(
                        link,
                        references.Where(x => Path.GetFileName(x).ToLower()
                        .Equals($"{Path.GetFileNameWithoutExtension(link)}.png".ToLower()))
                        .FirstOrDefault()));
                }
            }

            return documents;
        }

        /// <summary>
        /// Overwrites the region's library JSON with the current state, building that state first
        /// if it is not cached. GetLocalLibraryItems reads this same file, so the IsLoaded flags
        /// written here become the local state on the next rebuild. Errors are shown and logged,
        /// and the result is true either way.
        /// </summary>
        public static bool UpdateLocalLibraryItemsJson()
        {
            try
            {
                string json = JsonConvert.SerializeObject(CurrentStateLibraryItems);

                string regionJsonFilePath = UIResources.RegionFamilyStorageConfigPath(Authorization.Region);

                using (var writer = new StreamWriter(regionJsonFilePath, false))
                {
                    writer.Write(json);
                    writer.Dispose();
                }
            }
            catch (Exception ex)
            {
                Message.ShowError(ex.Message);
                Logger.LogException(ex);
            }

            return true;
        }

        /// <summary>
        /// Before writing, each user item's IsFavorite is refreshed from the names in
        /// _favoriteFamilies when that list is set. The user library JSON is then overwrittten, and
        /// the result is true either way.
        /// </summary>
        public static bool UpdateUserLocalLibraryItemsJson()
        {
            try
            {
                if (_favoriteFamilies != null)
                {
                    IEnumerable<string> favouriteNames = _favoriteFamilies.Select(ff => ff.Name);

                    LocalUserLibraryItems.ForEach(item =>
                    {
                        item.IsFavorite = favouriteNames.Contains(item.Name);
                    });
                }

                string json = JsonConvert.SerializeObject(LocalUserLibraryItems);

                string regionJsonFilePath = UIResources.RegionFamilyStorageConfigPath(Authorization.UserLibraryAfixUsedAsRegion);

                using (var writer = new StreamWriter(regionJsonFilePath, false))
                {
                    writer.Write(json);
                    writer.Dispose();
                }
            }
            catch (Exception ex)
            {
                Message.ShowError(ex.Message);
                Logger.LogException(ex);
            }

            return true;
        }

        /// <summary>
        /// Marks every current-state item that is absent from the given collection as not loaded.
        /// Items present in it keep their current flag, since nothing here sets IsLoaded to true.
        /// The presence check uses the collection's own Contains.
        /// </summary>
        public static bool AdjustCurrentStateLibraryItems(ICollection<LibraryItem> libraryItemsToDownload)
        {
            foreach (LibraryItem libraryItem in CurrentStateLibraryItems)
            {
                if (!libraryItemsToDownload.Contains(libraryItem))
                    libraryItem.IsLoaded = false;
            }
            return true;
        }

        /// <summary>
        /// Keeps only files whose names equal the file name of some link of a loaded current-state
        /// item. For example, a loaded item with an RFA link ending in "/Clamp.rfa" keeps
        /// Clamp.rfa. Every other file in the CurrentRegion storage folder is deleted, and every
        /// subfolder is deleted recursively. Names are compared exactly, with case counting. A
        /// failure on one file or folder is logged, and the loop moves on.
        /// </summary>
        public static bool FamilyStorageGarbageCollector()
        {
            string[] filesToRemain = CurrentStateLibraryItems
                .Where(li => li.IsLoaded == true)
                .SelectMany(li =>
                {
                    ICollection<string> fileNames = new List<string>();

                    if (li.RfaFileLink != null)
                        fileNames.Add(Path.GetFileName(li.RfaFileLink));
                    if (li.TxtFileLink != null)
                        fileNames.Add(Path.GetFileName(li.TxtFileLink));
                    if (li.CsvFileLink != null)
                        fileNames.Add(Path.GetFileName(li.CsvFileLink));
                    if (li.PdfFileLink != null)
                        fileNames.Add(Path.GetFileName(li.PdfFileLink));
                    if (li.PreviewImageLink != null)
                        fileNames.Add(Path.GetFileName(li.PreviewImageLink));

                    return fileNames;
                })
                .ToArray();

            DirectoryInfo familyStorageFolder =
                new DirectoryInfo(ResourcesManager.FamilyStorageFolderPath(Authorization.CurrentRegion));

            foreach (FileInfo fileInfo in familyStorageFolder.GetFiles())
            {
                if (!filesToRemain.Contains(fileInfo.Name))
                {
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }
                }
            }

            foreach (DirectoryInfo directory in familyStorageFolder.GetDirectories())
            {
                try
                {
                    directory.Delete(true);
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes the user family's RFA file, its ".0001" sibling and its preview image. For
        /// example, Lib\Hook.rfa also removes Lib\Hook.0001.rfa. Each failed deletion only logs its
        /// message.
        /// </summary>
        public static void RemoveUserFamilyItemFiles(UserLibraryItem userItem)
        {
            ICollection<string> files = new List<string>();

            string rfaPath = userItem.RfaFilePath;

            if (rfaPath != null)
            {
                files.Add(rfaPath);

                string backupFileName = $"{Path.GetFileNameWithoutExtension(rfaPath)}.0001{Path.GetExtension(rfaPath)}";

                string backupFilePath = Path.Combine(Path.GetDirectoryName(rfaPath), backupFileName);

                // The ".0001" file is kept if another user library item points to it, since
                // deleting it would take away that item's own file.
                if (File.Exists(backupFilePath) && !LocalUserLibraryItems
                    .Any(item => item.RfaFilePath == backupFilePath))
                {
                    files.Add(backupFilePath);
                }
            }

            string prevPath = userItem.PreviewImagePath;

            if (prevPath != null)
                files.Add(prevPath);

            foreach (string file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    Logger.LogMessage(e.Message);
                }
            }
        }

        /// <summary>
        /// When no name is passed, CallerMemberName supplies the calling member's name. The null
        /// sender marks the change as belonging to a static property.
        /// </summary>
        static void NotifyStaticPropertyChanged([CallerMemberName] string propertyName = null)
        {
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }
    }
}

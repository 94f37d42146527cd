using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Telvino.Update.Activation;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.Plugin.Events;
using Telvino.Update.Plugin.Models;
using Telvino.Update.SharedResources;

namespace Telvino.Update.UI.Views;

/// <summary>
/// Hosts the hanger configurator page (UIResources.HangerConfiguratorBaseUrl) with the caller's query.
/// The page posts the configured hanger as WebconfigData JSON; its family and thumbnail are saved in
/// the configured-hangers folder, WData.FilePath is set and the window closes. With a pdfFilePath the
/// page's BOM download is saved there instead and the window closes when it is done.
/// </summary>
public partial class HangerBrowser : Window
{
    private readonly string _pdfFilePath;
    private readonly string _url;
    private readonly string _hangersFolderPath = UIResources.FamilyStoragePath + "\\" + Authorization.CurrentUnitSystem + "\\ConfiguredHangers";

    /// <summary>
    /// The configured hanger, set once its family is saved; null when the window was closed otherwise.
    /// </summary>
    public WebconfigData WData { get; private set; }

    public HangerBrowser(ConfigureAndLoadExternalEvent externalEvent, string revitVersion, string hangerType, string unitSystem, Dictionary<string, string> query, string pdfFilePath = "")
    {
        InitializeComponent();

        _pdfFilePath = pdfFilePath;

        var parameters = new Dictionary<string, string>
        {
            { "revitVersion", revitVersion },
            { "hangerType", hangerType },
            { "unitSystem", unitSystem }
        };

        foreach (var pair in query ?? new Dictionary<string, string>())
            parameters[pair.Key] = pair.Value;

        _url = UIResources.HangerConfiguratorBaseUrl + "?" + string.Join("&", parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value ?? "")}"));

        Loaded += HangerBrowser_Loaded;
    }

    private async void HangerBrowser_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The browser keeps its profile in the user's Telvino folder: the host's own folder is not writable.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(UIResources.TelvinoPath, "WebView2"));
            await Browser.EnsureCoreWebView2Async(environment);

            if (string.IsNullOrEmpty(_pdfFilePath))
                Browser.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            else
                Browser.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;

            Browser.CoreWebView2.Navigate(_url);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            MessageBox.Show(ex.Message, "Error");
            Close();
        }
    }

    private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The page may post the data as an object or as a JSON string.
            var message = JToken.Parse(e.WebMessageAsJson);
            var json = message.Type == JTokenType.String ? message.Value<string>() : message.ToString();
            var data = JsonConvert.DeserializeObject<WebconfigData>(json);

            if (data?.InputData?.DownloadUrl == null)
                return;

            await SaveHanger(data);

            WData = data;
            Close();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            MessageBox.Show(ex.Message, "Error");
        }
    }

    /// <summary>
    /// The thumbnail is written before the family, so the folder's watcher finds it when the family appears.
    /// </summary>
    private async Task SaveHanger(WebconfigData data)
    {
        Directory.CreateDirectory(_hangersFolderPath);
        var basePath = _hangersFolderPath + "\\" + data.InputData.TypeName;

        var thumbnail = data.InputData.ThumbnailData;
        if (!string.IsNullOrEmpty(thumbnail))
        {
            // A data URL carries its base64 after the comma.
            File.WriteAllBytes(basePath + ".png", Convert.FromBase64String(thumbnail.Substring(thumbnail.IndexOf(',') + 1)));
        }

        using var client = new HttpClient();
        var family = await client.GetByteArrayAsync(data.InputData.DownloadUrl);
        File.WriteAllBytes(basePath + ".rfa", family);

        data.FilePath = basePath + ".rfa";
    }

    private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
    {
        e.ResultFilePath = _pdfFilePath;
        e.Handled = true;
        e.DownloadOperation.StateChanged += (s, args) =>
        {
            if (e.DownloadOperation.State != CoreWebView2DownloadState.InProgress)
                Close();
        };
    }
}

/*
 * Builds a base64 zip of bill-of-materials files for the selected families: one Excel export of
 * all families, plus one PDF per hanger family name. The constructor only stores its inputs.
 * CreateBOMArchiveFile drives the rest: CreateBOMFiles fills a new temp folder, BOMZipArchive zips
 * that folder, and the folder is then deleted. Before the PDFs are made, the user sees a message
 * listing hanger types built with a mismatched toolbar version, and those items are dropped. Each
 * PDF comes from a modal HangerBrowser dialog, which gets a target file path and query parameters
 * built from the first instance's hanger parameters.
 */
using Telvino.Update.Plugin.Events;
using Telvino.Update.UI.Models;
using Telvino.Update.UI.Views;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Telvino.Update.UI.ViewModels.Utility
{
    public class BOMProvider
    {
        private readonly string _title;
        private readonly List<object> _families;
        private readonly List<BOMExportFamilyItem> _familyItems;

        public BOMProvider(string title, List<object> selectedFamilies, List<BOMExportFamilyItem> selectedFamilyItems)
        {
            _title = title;
            _families = selectedFamilies;
            _familyItems = selectedFamilyItems;
        }

        /// <summary>
        /// Files are written to a fresh temp folder, which is removed once the zip has been read
        /// into the returned base64 text.
        /// </summary>
        public string CreateBOMArchiveFile()
        {
            string bomFilesDirectory = CreateBOMFiles(_families, _familyItems);
            string archiveBase64 = BOMZipArchive.CreateArchiveBase64(bomFilesDirectory, _title);
            // The zip itself sits inside this folder, so the recursive delete removes it too; its
            // bytes are already held in archiveBase64.
            Directory.Delete(bomFilesDirectory, true);
            return archiveBase64;
        }

        private string CreateBOMFiles(List<object> families, List<BOMExportFamilyItem> familyItems)
        {
            CheckForUnacceptableFamilies(familyItems);
            
            var bomFilesFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            var bomFilesFolderPath = bomFilesFolder.FullName;

            // The Excel export receives the unfiltered family list, so items dropped below still
            // appear in the spreadsheet.
            ExcelExport.Generate(_title, families, bomFilesFolderPath);

            // Each item is judged by its first element only. An item with no elements passes null,
            // which IsNotAllowedForBOMExport treats as allowed: the type falls back to "Custom
            // Trapeze", but the version check yields false.
            familyItems = familyItems.Where(famIt => !IsNotAllowedForBOMExport(famIt.Elements.FirstOrDefault())).ToList();

            // Items that share a name are merged, so one PDF is produced per hanger name, carrying
            // the total instance count.
            Dictionary<string, List<BOMExportFamilyItem>> telvinoFamilies = familyItems.Where(fam => fam.IsTelvinoHanger)
                .GroupBy(item => item.Name).ToDictionary(g => g.Key, g => g.ToList());
            
            foreach (KeyValuePair<string, List<BOMExportFamilyItem>> family in telvinoFamilies)
            {
                // Sorting by element count puts the largest item's elements first, and
                // GetHangerParametersData reads type and units from the first element. For
                // example, items with 2 and 5 elements give a list of 7 that starts with the
                // 5-element item's instances.
                List<Autodesk.Revit.DB.Element> famInstances = family.Value.OrderByDescending(item => item.Elements.Count).SelectMany(f => f.Elements).ToList();
                int famInstCount = famInstances.Count();
                // Parameters come from the first item in the group, which is not necessarily the
                // largest item whose elements lead the list.
                BOMExportFamilyItem famItemModel = new BOMExportFamilyItem(family.Key, famInstCount, true, famInstances, family.Value.FirstOrDefault().Parameters);
                GetFamiliesBOMPdfFile(famItemModel, bomFilesFolderPath);
            }
            return bomFilesFolderPath;
        }

        private void CheckForUnacceptableFamilies(List<BOMExportFamilyItem> familyItems)
        {
            // Only Telvino hanger items are checked for the message, while the filter in
            // CreateBOMFiles applies to every item.
            IEnumerable<Autodesk.Revit.DB.Element> unacceptableFamilies = familyItems.Where(fam => fam.IsTelvinoHanger).SelectMany(famIt => famIt.Elements)
                .Where(el => IsNotAllowedForBOMExport(el));
            if (unacceptableFamilies.Any())
            {
                string message = "The following hangers have been generated using a different version of the toolbar and will be omitted during BOM pdf export:\n\n";
                // Elements that are not family instances add an empty line, and Distinct collapses
                // repeated type names.
                foreach(var unacceptableFamily in unacceptableFamilies.Select(el => (el as Autodesk.Revit.DB.FamilyInstance)?.Symbol.Name ?? "").Distinct()) {
                    message += unacceptableFamily + "\n";
                }
                MessageBox.Show(message, "Incompatible Version");
            }
        }

        private bool IsNotAllowedForBOMExport(Autodesk.Revit.DB.Element element)
        {
            var versionParam = (element as Autodesk.Revit.DB.FamilyInstance)?.Symbol.LookupParameter("Toolbar Version");
            string hangerType = (element as Autodesk.Revit.DB.FamilyInstance)?.Symbol.LookupParameter("Hanger Type")?.AsString() ?? "Custom Trapeze";
            bool isVersionOutDated = versionParam?.AsString()?.Length >= 3 ? 
                versionParam.AsString().Substring(0, 3) != Assembly.GetExecutingAssembly().GetName().Version.ToString().Substring(0,3) : false;
            // A hanger with no "Hanger Type" parameter counts as "Custom Trapeze"; only such
            // hangers with a mismatched version are excluded.
            return hangerType == "Custom Trapeze" && isVersionOutDated;
        }

        private void GetFamiliesBOMPdfFile(BOMExportFamilyItem familyItem, string directory)
        {
            (string hangerType, string hangerUnits, Dictionary<string, string> queryParams, Autodesk.Revit.DB.FamilyInstance famInstance) =
                GetHangerParametersData(familyItem);
            
            string hangerName = famInstance.Name;
            // The PDF is named after the first instance in the merged item, and the dialog
            // receives this path.
            string filePath = Path.Combine(directory, hangerName + ".pdf");

            GetBOMPdfFromWebView(hangerType, hangerUnits, queryParams, filePath);
        }

        private static void GetBOMPdfFromWebView(string hangerType, string hangerUnits, Dictionary<string, string> queryParams, string filePath)
        {
            // ShowDialog is modal, so each family's dialog closes before the next one opens and
            // before the folder is zipped.
            new HangerBrowser(new ConfigureAndLoadExternalEvent(), "2020", hangerType, hangerUnits, queryParams, filePath).ShowDialog();
        } 
       
        private (string hangerType, string hangerUnits, Dictionary<string, string> queryParams, Autodesk.Revit.DB.FamilyInstance familyInstance) GetHangerParametersData(BOMExportFamilyItem familyItem)
        {
            //Use first hanger parameters for getting type and units
            Autodesk.Revit.DB.FamilyInstance famInstance = (familyItem.Elements.FirstOrDefault() as Autodesk.Revit.DB.FamilyInstance);
            Dictionary<string, string> hangerParameters = HangerParametersUtility.GetHangerParameters(famInstance);
            string hangerType = HangerParametersUtility.GetHangerTypeFromParameter(hangerParameters);
            string hangerUnits = hangerParameters["Creation Units"] ?? "IMPERIAL";
            
            // The whole parameter dictionary travels as base64 of its UTF-8 JSON, so it fits in a
            // single query value.
            string parametersJson = JsonConvert.SerializeObject(hangerParameters);
            string base64JsonParameters = Convert.ToBase64String(Encoding.UTF8.GetBytes(parametersJson));
            
            // The quantity is the merged instance count built in CreateBOMFiles.
            var queryParams = new Dictionary<string, string>
            {
                { "revitParameters", base64JsonParameters },
                { "hangerName", famInstance.Name },
                { "quantity", familyItem.Count.ToString() }
            };

            return (hangerType, hangerUnits, queryParams, famInstance);
        }
    }
}

using Telvino.Update.Plugin.Models;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using System;
using System.IO;

namespace Telvino.Update.Plugin.Events
{
    public class ConfigureAndLoadExternalEvent : ExternalEventHandlerWrapper<WebconfigData>
    {
        public override void Execute(UIApplication app, WebconfigData args)
        {
            try
            {
                // Any failure opening or deleting is caught below; the document is closed whether
                // or not the save runs.
                var d = app.Application.OpenDocumentFile(args.FilePath);
                try
                {
                    Actions.ChangeParameters(d, args.InputData.Parameters, args.InputData.InfoParameters, "IMPERIAL");
                    Actions.RenameCurrentType(d, args.InputData.TypeName);
                    Actions.CleanFamily(d, args.InputData);
                    // The save runs only when all three family actions above succeeded, so
                    // partial changes are not written to disk.
                    d.SaveAs(args.FilePath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1, Compact = true });
                }
                catch (System.Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                }
                finally
                {
                    d.Close(false);
                }
                // SaveAs with one backup leaves a copy named like "Name.0001.rfa" beside
                // "Name.rfa"; that copy is removed here.
                var backupPath = Path.GetDirectoryName(args.FilePath) + "\\" + Path.GetFileNameWithoutExtension(args.FilePath) + ".0001.rfa";
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }
            }
            catch (System.Exception e)
            {
                TaskDialog.Show("Error", e.Message);
            }
        }
    }
}

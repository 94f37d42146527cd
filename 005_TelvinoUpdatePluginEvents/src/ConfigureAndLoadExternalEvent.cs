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
                // Any failure opening, saving or deleting is caught below; if SaveAs throws, the
                // document is left open.
                var d = app.Application.OpenDocumentFile(args.FilePath);
                try
                {
                    Actions.ChangeParameters(d, args.InputData.Parameters, args.InputData.InfoParameters, "IMPERIAL");
                    Actions.RenameCurrentType(d, args.InputData.TypeName);
                    Actions.CleanFamily(d, args.InputData);
                }
                catch (System.Exception e)
                {
                    TaskDialog.Show("Error", e.Message);
                }
                // The save runs even if one of the three family actions above threw, so partial
                // changes are still written to disk.
                d.SaveAs(args.FilePath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1, Compact = true });
                d.Close(false);
                // SaveAs with one backup leaves a copy named like "Name.0001.rfa" beside
                // "Name.rfa"; that copy is removed here.
                var path2 = Path.GetDirectoryName(args.FilePath) + "\\" + Path.GetFileNameWithoutExtension(args.FilePath) + ".0001.rfa";
                if (File.Exists(path2))
                {
                    File.Delete(path2);
                }
            }
            catch (System.Exception e)
            {
                TaskDialog.Show("Error", e.Message);
            }
        }
    }
}

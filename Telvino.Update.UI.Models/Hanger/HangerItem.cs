/*
 * Represents one hanger family file as a bindable list entry, with icons taken from
 * ResourcesManager and commands that act on that file. Delete and duplicate work directly on
 * FileName on disk. The BOM download and options commands pass the item to callbacks supplied to
 * the constructor.
 */
using Autodesk.Revit.DB;
using Telvino.Update.SharedResources;
using Prism.Commands;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Telvino.Update.UI.Models.Hanger
{
    public class HangerItem
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Type { get; set; }
        public BitmapSource Thumbnail { get; set; }
        public BitmapSource TrashIcon { get; set; }
        public BitmapSource DownloadIcon { get; set; }
        public BitmapSource DuplicateIcon { get; set; }
        public ICommand OpenHangerOptionsCommand { get; }
        /// <summary>
        /// A new DelegateCommand is built on every get, unlike the two commands assigned once in
        /// the constructor.
        /// </summary>
        public ICommand DeleteHangerCommand { get => new DelegateCommand(DeleteHanger); }
        public ICommand DuplicateHangerCommand { get => new DelegateCommand(DuplicateHanger); }
        public ICommand DownloadHangerBOMCommand { get; }


        private void DeleteHanger()
        {
            System.IO.File.Delete(FileName);
        }

        private void DuplicateHanger()
        {
            // Copies are named by putting (n) before .rfa, starting at 1 and counting up until a
            // name is free; e.g. Beam.rfa gives Beam(1).rfa, or Beam(2).rfa if that file already
            // exists.
            int counter = 1;
            string testFileName = FileName.Replace(".rfa", $"({counter}).rfa");

            while (System.IO.File.Exists(testFileName))
            {
                counter++;
                testFileName = FileName.Replace(".rfa", $"({counter}).rfa");
            }

            System.IO.File.Copy(FileName, testFileName);
        }

        /// <summary>
        /// hangerType defaults to CUSTOM_TRAPEZE and is stored in Type.
        /// </summary>
        public HangerItem(string name, string fileName, BitmapSource thumbnail, Action<HangerItem> downloadBOMAction, Action<HangerItem> openOptionsAction, string hangerType = "CUSTOM_TRAPEZE")
        {
            this.Name = name;
            this.FileName = fileName;
            this.Thumbnail = thumbnail;
            this.TrashIcon = ResourcesManager.Icons.TrashcanIcon;
            this.DuplicateIcon = ResourcesManager.Icons.DuplicateIcon;
            this.DownloadIcon = ResourcesManager.Icons.DownloadIcon;
            this.Type = hangerType;

            // The lambdas capture this, so each callback receives the item whose command was run.
            this.DownloadHangerBOMCommand = new DelegateCommand(() =>
            {
                downloadBOMAction.Invoke(this);
            });

            this.OpenHangerOptionsCommand = new DelegateCommand(() =>
            {
                openOptionsAction.Invoke(this);
            });

        }


    }
}

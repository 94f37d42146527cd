using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using System;
using System.Reflection;
using System.Windows.Media.Imaging;
using Telvino.Update.Activation;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Telvino.Update.Plugin.Events;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Data;
using Telvino.Update.UI.Events;
using Telvino.Update.UI.Handlers;
using Telvino.Update.UI.ViewModels;
using Telvino.Update.UI.Views;

namespace Telvino.Update.Plugin
{
    /// <summary>
    /// The toolbar's start: the ribbon tab with one button per screen and the two dockable panes;
    /// once Revit is ready, the activation check, logging, the add-in's handle on Revit and the
    /// first sync after install.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class ExternalApplication : IExternalApplication
    {
        #region IExternalApplication

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                CreateRibbon(application);
                RegisterDockablePanes(application);
                application.ControlledApplication.ApplicationInitialized += ControlledApplication_ApplicationInitialized;

                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // Revit reports an add-in whose start throws as failed, with the exception's message.
                Logger.LogException(exception);
                throw;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            application.ControlledApplication.ApplicationInitialized -= ControlledApplication_ApplicationInitialized;
            Logger.Shutdown();

            return Result.Succeeded;
        }

        #endregion IExternalApplication

        #region Methods

        /// <summary>
        /// The screens the code holds get a button each. Templates and Get a Quote have no screen
        /// of their own (a quote is asked for from Export BOM), so they get none.
        /// </summary>
        private static void CreateRibbon(UIControlledApplication application)
        {
            RibbonData ribbonData = ResourcesManager.RibbonData;

            application.CreateRibbonTab(ribbonData.RibbonTabName);
            AddPushButtons(application.CreateRibbonPanel(ribbonData.RibbonTabName, ribbonData.RibbonPanelName), ribbonData);
        }

        /// <summary>
        /// The images are WPF bitmaps made from System.Drawing ones, which need Windows.
        /// </summary>
        private static void AddPushButtons(RibbonPanel panel, RibbonData ribbonData)
        {
            AddPushButton<HangerPanelCommand>(panel, ribbonData.PushButtonDataNamePanel, ribbonData.PushButtonDataTextPanel,
                ribbonData.PushButtonToolTipPanel, ResourcesManager.Icons.PanelImage);
            AddPushButton<ActivateCommand>(panel, ribbonData.PushButtonDataNameActivate, ribbonData.PushButtonDataTextActivate,
                ribbonData.PushButtonToolTipActivate, ResourcesManager.Icons.ActivateImage);
            AddPushButton<ContactCommand>(panel, ribbonData.PushButtonDataNameContact, ribbonData.PushButtonDataTextContact,
                ribbonData.PushButtonToolTipContact, ResourcesManager.Icons.ContactImage);
            AddPushButton<LibraryManagerCommand>(panel, ribbonData.PushButtonDataNameLibraryManager, ribbonData.PushButtonDataTextLibraryManager,
                ribbonData.PushButtonToolTipLibraryManager, ResourcesManager.Icons.LibraryManagerImage);
            AddPushButton<HangerManagerCommand>(panel, ribbonData.PushButtonDataNameHangerManager, ribbonData.PushButtonDataTextHangerManager,
                ribbonData.PushButtonToolTipHangerManager, ResourcesManager.Icons.HangerIcon);
            AddPushButton<SettingsCommand>(panel, ribbonData.PushButtonDataNameSettings, ribbonData.PushButtonDataTextSettings,
                ribbonData.PushButtonToolTipSettings, ResourcesManager.Icons.Settings);
            AddPushButton<BOMExportCommand>(panel, ribbonData.PushButtonDataNameBOMExport, ribbonData.PushButtonDataTextBOMExport,
                ribbonData.PushButtonToolTipBOMExport, ResourcesManager.Icons.DownloadIcon);
            AddPushButton<AutoCouplingCommand>(panel, ribbonData.PushButtonDataNameAutoCoupling, ribbonData.PushButtonDataTextAutoCoupling,
                ribbonData.PushButtonToolTipAutoCoupling, ResourcesManager.Icons.CouplingsImage);
        }

        private static void AddPushButton<TCommand>(RibbonPanel panel, string name, string text, string toolTip, BitmapSource image)
            where TCommand : IExternalCommand
        {
            panel.AddItem(new PushButtonData(name, text, Assembly.GetExecutingAssembly().Location, typeof(TCommand).FullName)
            {
                ToolTip = toolTip,
                LargeImage = image
            });
        }

        /// <summary>
        /// Both pages make external events, so they are made here, in an API context.
        /// </summary>
        private static void RegisterDockablePanes(UIControlledApplication application)
        {
            RibbonData ribbonData = ResourcesManager.RibbonData;

            application.RegisterDockablePane(new DockablePaneId(new Guid(ribbonData.PaneId)), ribbonData.PaneName,
                new ReorganizeFamiliesPage { DataContext = new ReorganizeFamiliesPageModel(new ExternalEventHandler()) });
            application.RegisterDockablePane(new DockablePaneId(new Guid(ribbonData.HangerPaneId)), ribbonData.HangerPaneName,
                new HangerConfiguratorPage());
        }

        /// <summary>
        /// Revit's application is ready: the activation check (which also starts the update check)
        /// blocks here, as SynchronizeOnNewInstalHandler's own check does, since what follows reads
        /// the user it finds.
        /// </summary>
        private void ControlledApplication_ApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            try
            {
                var application = sender as Application;

                Authorization.GetInstance().AuthorizationSetUp(application);
                Authorization.GetInstance().VerifyActivation(cleanStart: true).Wait();
                // The panes read their families and hangers at OnStartup, before the check told
                // the user's region (and unit system): they read them again, as after a change in
                // Settings.
                DataSource.FullApplicationStateReset();
                DataSource.HangerConfiguratorStateReset();
                Logger.InitializeLoggingInIsolatedContext(Authorization.LoginUserId, Authorization.User?.Name);
                AddinDataProperties.SetUp(new UIApplication(application));
                new SynchronizeOnNewInstalHandler().HandleInitialization();
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
        }

        #endregion Methods
    }
}

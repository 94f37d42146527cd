using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI.Macros
{
  /// <summary>
  /// An abstract class to support development of building applications on the fly within Revit.
  /// This class allows an alive UIApplication object to be interpreted and used in runtime.
  /// </summary>
  ///
  public abstract class ApplicationEntryPoint : UIApplication, Autodesk.Revit.DB.Macros.IEntryPoint
  {
    private string m_addinFolder = null;

    /// <summary>
    /// Implements the IEntryPoint interface and delegates all the abstract functions
    /// </summary>
    /// <param name="obj">Expects a valid Autodesk.Revit.UI.UIApplication object</param>
    public unsafe void Initialize(Object obj, string addinFolder)
    {
      // Stored before the type check, so AddinFolder keeps this value even when obj is rejected
      // below.
      m_addinFolder = addinFolder;
      // Only a UIApplication is accepted; any other object, including null, throws below and
      // leaves no native pointer set.
      if (obj is UIApplication uiApp)
      {
        // Explicitly set unamanged pointer here to beat the GC.
        // If abscence some long chanining expression would generate a temporary
        // UIApplicationProxy object, its unamanged pointer is invalid while we can not make GC not to
        // collect this temporary object. As a result function "UIApplication::getNativeObjectAsUIApplication"
        // corrupts when accessing the pointer.
        setNativeUIApplication(uiApp.getProxyAsUIApplicationProxy().getNativeObjectAsUIApplication());
      }
      else
      {
        // The FunctionId arguments only locate the failure in the error report; they do not affect
        // behaviour.
        throw new Autodesk.Revit.Exceptions.ApplicationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosApplicationModule.cpp", 30, "Autodesk::Revit::UI::Macros::ApplicationEntryPoint::Initialize"), "obj is not of Autodesk.Revit.Application Type");
      }
    }

    /// <summary>
    /// Implements the IEntryPoint interface and delegates all the abstract functions
    /// </summary>
    public virtual void FinishInitializationEO()
    {
      // Runs the user override; the explicit interface member below routes through this virtual so
      // subclasses can intercept both paths.
      FinishInitialization();
    }
    /// <summary>
    /// Explicit implementation keeps the interface call going through FinishInitializationEO rather
    /// than binding to the protected method.
    /// </summary>
    void Autodesk.Revit.DB.Macros.IEntryPoint.FinishInitialization() { this.FinishInitializationEO(); }

    /// <summary>
    /// Gets the formatted path for the addin folder for current user
    /// </summary>
    public string AddinFolder
    {
      // Null until Initialize has run.
      get { return m_addinFolder; }
    }

    /// <summary>
    /// Implements the IEntryPoint interface and delegates all the abstract functions
    /// </summary>
    public virtual void OnShutdownEO()
    {
      OnShutdown();
    }
    /// <summary>
    /// Same routing as FinishInitialization: the interface call always reaches OnShutdownEO first.
    /// </summary>
    void Autodesk.Revit.DB.Macros.IEntryPoint.OnShutdown() { this.OnShutdownEO(); }

    /// <summary>
    /// Not supported in Macrosx
    /// </summary>
    /// <param name="tabName">Name of the tab</param>
    /// <exception cref="Autodesk.Revit.Exceptions.InvalidOperationException">Not supported in Macros</exception>
    public override void CreateRibbonTab(string tabName)
    {
      // Macros may not change the ribbon; every tab and panel member below throws rather than
      // falling back to the base behaviour.
      throw new Autodesk.Revit.Exceptions.InvalidOperationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosApplicationModule.cpp", 37, "Autodesk::Revit::UI::Macros::ApplicationEntryPoint::CreateRibbonTab"), "The method CreateRibbonTab is not supported in Macros.");
    }

    /// <summary>
    /// Not supported in Macros
    /// </summary>
    /// <param name="tab">Handle to the tab</param>
    /// <param name="panelName">Name of the panel</param>
    /// <exception cref="Autodesk.Revit.Exceptions.InvalidOperationException">Not supported in Macros</exception>
    public override RibbonPanel CreateRibbonPanel(Tab tab, string panelName)
    {
      // Refused for every overload, so a macro cannot reach the ribbon through any argument form.
      throw new Autodesk.Revit.Exceptions.InvalidOperationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosApplicationModule.cpp", 57, "Autodesk::Revit::UI::Macros::ApplicationEntryPoint::CreateRibbonPanel"), "The method CreateRibbonPanel is not supported in Macros.");
    }

    /// <summary>
    /// Not supported in Macros
    /// </summary>
    /// <param name="panelName">Name of the panel</param>
    /// <exception cref="Autodesk.Revit.Exceptions.InvalidOperationException">Not supported in Macros</exception>
    public override RibbonPanel CreateRibbonPanel(string panelName)
    {
      throw new Autodesk.Revit.Exceptions.InvalidOperationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosApplicationModule.cpp", 50, "Autodesk::Revit::UI::Macros::ApplicationEntryPoint::CreateRibbonPanel"), "The method CreateRibbonPanel is not supported in Macros.");
    }

    /// <summary>
    /// Not supported in Macrosx
    /// </summary>
    /// <exception cref="Autodesk.Revit.Exceptions.InvalidOperationException">Not supported in Macros</exception>
    public override RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
      throw new Autodesk.Revit.Exceptions.InvalidOperationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosApplicationModule.cpp", 44, "Autodesk::Revit::UI::Macros::ApplicationEntryPoint::CreateRibbonPanel"), "The method CreateRibbonPanel is not supported in Macros.");
    }

    /// <summary>
    /// Not supported in Macrosx
    /// </summary>
    /// <exception cref="Autodesk.Revit.Exceptions.InvalidOperationException">Not supported in Macros</exception>
    public override List<Autodesk.Revit.UI.RibbonPanel> GetRibbonPanels(string tabName)
    {
      // Reading panels is refused as well, not only creating them.
      throw new Autodesk.Revit.Exceptions.InvalidOperationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosApplicationModule.cpp", 63, "Autodesk::Revit::UI::Macros::ApplicationEntryPoint::GetRibbonPanels"), "The method GetRibbonPanels is not supported in Macros.");
    }


    /// <summary>
    /// Not supported in Macros
    /// <param name="tab">Handle to the tab</param>
    /// <exception cref="Autodesk.Revit.Exceptions.InvalidOperationException">Not supported in Macros</exception>
    /// </summary>
    public override List<Autodesk.Revit.UI.RibbonPanel> GetRibbonPanels(Autodesk.Revit.UI.Tab tab)
    {
      throw new Autodesk.Revit.Exceptions.InvalidOperationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosApplicationModule.cpp", 74, "Autodesk::Revit::UI::Macros::ApplicationEntryPoint::GetRibbonPanels"),
        "The method GetRibbonPanels is not supported in Macros.");
    }

    /// <summary>
    /// Not supported in Macrosx
    /// <exception cref="Autodesk.Revit.Exceptions.InvalidOperationException">Not supported in Macros</exception>
    /// </summary>
    public override List<Autodesk.Revit.UI.RibbonPanel> GetRibbonPanels()
    {
      throw new Autodesk.Revit.Exceptions.InvalidOperationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosApplicationModule.cpp", 68, "Autodesk::Revit::UI::Macros::ApplicationEntryPoint::GetRibbonPanels"),
        "The method GetRibbonPanels is not supported in Macros.");
    }

    /// <summary>
    /// This is to be overridden by the user Macro application and can be used to
    /// implement any kind of initialization that needs to be done. This function will be called when
    /// Macro is loaded. It can wire up to System and application events such as
    /// DocumentOpened, TransactionCompleted, ViewActivated , etc. that might be raised in Revit.
    /// </summary>
    protected virtual void FinishInitialization()
    {

    }

    /// <summary>
    /// This is to be overridden by the user Macro application and can be used to detach the hooks
    /// that were attached in technique class' FinishInitialization method. Note here that the user need not worry
    /// about un-subscribing from the events that happenned between FinisiInitialization and OnShutdown.
    /// the event registration class handles un-subscription of events that were attached between
    /// FinisiInitialization and OnShutdown.
    /// </summary>
    protected virtual void OnShutdown()
    {

    }

    /// <summary>
    /// The interface implementation class needs to implement this virtual property
    /// This is used to generate the unique name space for assembly unloading rule of one user
    /// AN IMPLEMENTATION OF THIS IS PROVIDED IN MACRO WIZARD GENERATED CODE.
    /// </summary>
    protected virtual string PrimaryCookie
    {
      // Empty by default; generated macro code is expected to override it to give a distinct
      // value.
      get { return String.Empty; }
    }

  }
}

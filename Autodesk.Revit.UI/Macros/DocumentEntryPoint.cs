using System;

namespace Autodesk.Revit.UI.Macros
{
  /// <summary>
  /// An abstract class to support development of building applications on the fly within Revit.
  /// This class allows an alive UIDocument object to be interpreted and used in runtime.
  /// This class can also be used to support legacy macro scenarios where an application
  /// is required to be run to process a standalone model.
  /// </summary>
  ///
  public abstract class DocumentEntryPoint : UIDocument, Autodesk.Revit.DB.Macros.IEntryPoint
  {
    private string m_addinFolder = null;

    /// <summary>
    /// Implements the IEntryPoint interface and delegates all the abstract functions
    /// </summary>
    /// <param name="obj">Expects a valid Autodesk.Revit.UI.UIDocument object</param>
    public unsafe void Initialize(Object obj, string addinFolder)
    {
      // Set before the type check, as in the application entry point, so it survives a rejected
      // obj.
      m_addinFolder = addinFolder;

      // Only a UIDocument is accepted; null or any other type throws and no native document is
      // attached.
      if (obj is UIDocument uiDoc)
      {
        // Explicitly set unamanged pointer here to beat the GC.
        // If abscence some long chanining expression would generate a temporary this.
        // UIDocumentProxy object, its unamanged pointer is invalid while we can not make GC not to
        // collect this temporary object. As a result function "UIDocument::getNativeObjectAsUIDocument"
        // corrupts when accessing the pointer.
        setUIDocument(uiDoc.getProxyAsUIDocumentProxy().getNativeObjectAsUIDocument());
      }
      else
      {
        throw new Autodesk.Revit.Exceptions.ApplicationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Source\\MacrosDocumentModule.cpp", 31, "Autodesk::Revit::UI::Macros::DocumentEntryPoint::Initialize"), "obj is not of Autodesk.Revit.Document Type");
      }
    }

    /// <summary>
    /// Implements the IEntryPoint interface and delegates all the abstract functions
    /// </summary>
    public virtual void FinishInitializationEO()
    {
      // The interface call below always goes through this virtual before reaching the user
      // override.
      FinishInitialization();
    }
    void Autodesk.Revit.DB.Macros.IEntryPoint.FinishInitialization() { this.FinishInitializationEO(); }

    /// <summary>
    /// Gets the formatted path for the addin folder for current user
    /// </summary>
    public string AddinFolder
    {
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
    /// Keeps the interface shutdown call routed through OnShutdownEO.
    /// </summary>
    void Autodesk.Revit.DB.Macros.IEntryPoint.OnShutdown() { this.OnShutdownEO(); }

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
    /// about unsubscribing from the events that happenned between FinisiInitialization and OnShutdown.
    /// the event registration class handles unsubscription of events that were attached between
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
      // Empty unless the generated macro code overrides it.
      get { return String.Empty; }
    }

  }
}

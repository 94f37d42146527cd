using System;

namespace Autodesk.Revit.UI.Events
{
  /// <summary>
  /// This object provides access to the DialogBoxData before a TaskDialog is shown.
  /// It will be provided when handling the DialogBoxShowing event of the TaskDialog class and
  /// the MessageBox class.
  /// </summary>
  public class DialogBoxData : Autodesk.Revit.DB.APIObject
  {
    private string m_pTitle;
    private int m_helpId;
    private int m_result;

    /// <summary>
    /// Passing zero to the base means no native object is attached to this data.
    /// </summary>
    internal unsafe DialogBoxData(Int32 helpId)
      : base(0)
    {
      // Starts at zero, meaning the dialog is left to be shown as normal until a handler changes
      // the result.
      m_helpId = helpId;
      //By Default the result will be Interrupt
      m_result = 0;
    }

    /// <summary>
    /// The Result to be returned for this dialog
    /// For Eg For MessageBox this corresponds to DialogBoxResult
    /// and maps to an integer
    /// For TaskDialog this result corresponds to TaskDialogResult
    /// </summary>
    internal int Result
    {
      // For a message box this holds a DialogBoxResult value, for a task dialog a TaskDialogResult
      // value.
      get { return m_result; }
      private set { m_result = value; }
    }


  }

  /// <summary>
  /// MessageBoxData is a class that inherits DialogBoxData. When this class is invoked the message to be displayed
  /// can be changed.  The Revit 2012 version of this class, which is accessed by accessing
  /// Autodesk.Revit.UI.MessageBoxEventArgs.DialogBoxData. It also holds the type of the dialog being displayed.
  /// </summary>
  public class MessageBoxData : DialogBoxData
  {
    private string m_pMessage;
    private int m_dialogType;

    /// <summary>
    /// Message text and dialog type are captured at construction; nothing shown here changes them
    /// later.
    /// </summary>
    internal MessageBoxData(string message, Int32 type, Int32 helpId)
      : base(helpId)
    {
      m_pMessage = message;
      m_dialogType = type;
    }
    private void Cleanup()
    {

    }

    /// <summary>
    /// Release unmanaged resources allocated by current Revit session.
    /// </summary>
    /// <param name="disposing">
    /// A value "true" indicates to release all resources both managed and unmanaged.
    /// </param>
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The finally block makes sure the base release still runs if Cleanup throws.
        try
        {
          Cleanup();
        }
        finally
        {
          base.Dispose(true);
        }
      }
      else
      {
        // On the finalizer path Cleanup is skipped and only the base release runs.
        base.Dispose(false);
      }
    }
  }
}

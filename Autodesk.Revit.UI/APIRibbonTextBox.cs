using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;
using UIFramework;

namespace Autodesk.Revit.UI
{
  /// <summary>
  /// A TextBox item in a panel that contains free text user can interacte with.
  /// </summary>
  public class TextBox : RibbonItem
  {
    private EventHandler<Autodesk.Revit.UI.Events.TextBoxEnterPressedEventArgs> m_enterPressedCallback;

    // Used to get TextBox by RibbonTextBox.
    private static Dictionary<Autodesk.Windows.RibbonTextBox, TextBox> m_textBoxWrapperDictionary = new Dictionary<Autodesk.Windows.RibbonTextBox, TextBox>();

    /// <summary>
    /// Constructor for internal use only.
    /// </summary>
    internal TextBox(Autodesk.Windows.RibbonTextBox item, string parentId)
      : base(item, parentId)
    {
      m_ItemType = RibbonItemType.TextBox;

      // Text is not committed when focus leaves; the Enter command path handles committing.
      item.AcceptTextOnLostFocus = false;

      // Add throws if the same ribbon item is wrapped twice, and entries are never removed, so
      // each wrapper lives as long as the process.
      m_textBoxWrapperDictionary.Add(item, this);

      // Reinterpret the command handler.
      // Cross DLL's reference is not suppported by C directly, so use the UIFramework to deal it.
      item.CommandHandler = new TextBoxCommandHandler();
      // The command handler runs only when InvokesCommand is set.
      item.InvokesCommand = true;

      // Do not stick to the panel's boundary.
      item.MinWidth = 1;
    }

    /// <summary>
    /// This can be used to gain access to the Autodesk.Windows.RibbonTextBox object.
    /// </summary>
    ///
    internal Autodesk.Windows.RibbonTextBox getTextBox()
    {
      return getRibbonItem() as Autodesk.Windows.RibbonTextBox;
    }

    /// <summary>
    /// Find the TextBox by RibbonTextBox from dictionary.
    /// </summary>
    /// <param name="ribbonTextBox">RibbonTextBox</param>
    /// <returns>The TextBox.</returns>
    /// <exception cref="System.Exception">The ribbonTextBox is not be stored in dictionary.</exception>
    internal static TextBox getAPIWrapperOfRibbonTextBox(Autodesk.Windows.RibbonTextBox ribbonTextBox)
    {
      // Throws KeyNotFoundException for a ribbon text box not created through this wrapper.
      return m_textBoxWrapperDictionary[ribbonTextBox];
    }

    /// <summary>
    /// Raise EnterPressedChanged event if assigned.
    /// </summary>
    internal void raiseEnterPressedEvent()
    {
      // Nothing is raised when no handler is assigned.
      RibbonUtils.raiseEventIfAssigned<TextBoxEnterPressedEventArgs>(m_enterPressedCallback, this, new TextBoxEnterPressedEventArgs());
    }

    /// <summary>
    /// ItemText is not supported by TextBox.
    /// </summary>
    /// <exception cref="Autodesk.Revit.Exceptions.InvalidOperationException">
    /// ItemText is not supported by TextBox.
    /// </exception>
    protected override void setItemText(string text)
    {
      // Text boxes have no label text, so setting ItemText always throws.
      throw new Autodesk.Revit.Exceptions.InvalidOperationException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonTextBox.cpp", 47, "Autodesk::Revit::UI::TextBox::setItemText"), "ItemText property is not supported by TextBox.");
    }
  }

  /// <summary>
  /// The TextBoxData holds data for creating a TextBox which is an item on a RibbonPanel that can contains text.
  /// </summary>
  public partial class TextBoxData : RibbonItemData
  {
    private ImageSource m_image = null;

    /// <summary>
    /// Constructs a new TextBoxData.
    /// </summary>
    /// <param name="name">The name of TextBoxData.</param>
    public TextBoxData(string name) : base(name) { }

    /// <summary>
    /// Create a TextBox from TextBoxData.
    /// </summary>
    /// <param name="parentId">
    /// The id of TextBoxData's parent(RibbonPanel).
    /// </param>
    internal static TextBox createTextBox(TextBoxData textBoxData, string parentId)
    {
      if (null == textBoxData)
      {
        throw new Autodesk.Revit.Exceptions.ArgumentNullException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonTextBox.cpp", 172, "Autodesk::Revit::UI::TextBoxData::createTextBox"), "textBoxData");
      }
      // Only the name is required; the box is created empty.
      RibbonUtils.checkNullOrEmpty(textBoxData.Name, "textBoxData.Name");

      // Create a RibbonTextBox Item.
      TextBox obj = null;
      Autodesk.Windows.RibbonTextBox textBox = new Autodesk.Windows.RibbonTextBox();
      obj = new TextBox(textBox, parentId);
      obj.Name = textBoxData.Name;
      if (null != textBoxData.Image)
      {
        obj.Image = textBoxData.Image;
      }

      // A RibbonItem issue, with tootip 、description and image.
      {
        obj.setupTooltip(textBoxData.ToolTip, textBoxData.LongDescription, textBoxData.ToolTipImage);
      }

      ContextualHelp h = textBoxData.GetContextualHelp();
      if (h != null)
      {
        obj.SetContextualHelp(h);
      }

      //It seems to a resourece issue, if not, image does not appear when dropdown open.
      textBox.ShowImage = true;

      // The new wrapper is already registered in the lookup table used by
      // getAPIWrapperOfRibbonTextBox.
      return obj;
    }
  }
}

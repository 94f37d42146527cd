using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;
using UIFramework;

namespace Autodesk.Revit.UI
{
  /// <summary>
  /// The ComboBoxMember holds data for use displaying elements of ComboBox type
  /// items. They are used to populate the items of ComboBox type items.
  /// </summary>
  public class ComboBoxMember : RibbonItem
  {
    /// <summary>
    /// Constructor use by internal only.
    /// </summary>
    internal ComboBoxMember(Autodesk.Windows.RibbonItem item, string parentId)
        : base(item, parentId)
    {
      // Marks the wrapper's kind for code that branches on RibbonItemType instead of the runtime
      // type.
      m_ItemType = RibbonItemType.ComboBoxMember;
    }

    /// <summary>
    /// This is used to set the group name for the ComboBoxMember in the dropdown
    /// </summary>
    /// <param name="groupName">The group for the ComboBoxMember item in the dropdown.</param>
    internal void setGroupName(string groupName)
    {
      // Members with the same group name are shown together in the drop-down.
      getRibbonItem().GroupName = groupName;
    }
  }


  /// <summary>
  /// The ComboBoxMemberData holds data for creating a ComboBoxMember and adding it to a combobox.
  /// </summary>
  public partial class ComboBoxMemberData : RibbonItemData
  {
    private string m_text = null;
    private ImageSource m_image = null;
    private ImageSource m_largeImage = null;
    private string m_groupName = null;

    /// <summary>
    /// Create a ComboBoxMember from ComboBoxMemberData.
    /// </summary>
    /// <param name="parentId">
    /// The id of ComboBoxMemberData's parent(Combox).
    /// </param>
    internal static ComboBoxMember createComboBoxMember(ComboBoxMemberData comboBoxMemberData, string parentId)
    {
      if (null == comboBoxMemberData)
      {
        throw new Autodesk.Revit.Exceptions.ArgumentNullException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonComboBox.cpp", 114, "Autodesk::Revit::UI::ComboBoxMemberData::createComboBoxMember"), "comboBoxMemberData");
      }
      // name and itemText should not be empty string.
      RibbonUtils.checkNullOrEmpty(comboBoxMemberData.Name, "comboBoxMemberData.Name");
      // Unlike the combo box itself, a member needs visible text as well as a name; both reject
      // null and empty.
      RibbonUtils.checkNullOrEmpty(comboBoxMemberData.Text, "comboBoxMemberData.Text");

      // Create a RibbonCombo Item.
      ComboBoxMember obj = null;
      Autodesk.Windows.RibbonItem managedItem = new Autodesk.Windows.RibbonItem();
      obj = (new ComboBoxMember(managedItem, parentId));
      obj.Name = comboBoxMemberData.Name;
      obj.ItemText = comboBoxMemberData.Text;
      // Image is copied only when set, so the item keeps its default image otherwise.
      if (null != comboBoxMemberData.Image)
      {
        obj.Image = comboBoxMemberData.Image;
      }
      if (comboBoxMemberData.GroupName != null)
      {
        // A null group name leaves the member ungrouped.
        obj.setGroupName(comboBoxMemberData.GroupName);
      }

      // A RibbonItem issue, with tootip 、description and ExtendedContent image.
      {
        // Always called, even with a null tooltip, so the tooltip, description and image are set
        // up together.
        obj.setupTooltip(comboBoxMemberData.ToolTip, comboBoxMemberData.LongDescription,comboBoxMemberData.ToolTipImage);
      }

      ContextualHelp h = comboBoxMemberData.GetContextualHelp();
      if (h != null)
      {
        obj.SetContextualHelp(h);
      }

      // Cross works.
      managedItem.ShowText = true;
      // Both text and image are forced on so a member shows its label and icon.
      managedItem.ShowImage = true;

      return obj;
    }
  }

  /// <summary>
  /// The ComboBox is an item in a panel that provides a drop-down list of ComboBoxMembers.
  /// </summary>
  public partial class ComboBox : RibbonItem
  {
    // Use to store ComboBoxMembers of ComboBox. Key is ComboBoxMembers name, value is ComboBoxMember.
    internal Dictionary<string, ComboBoxMember> m_ItemsNameDictionary = new Dictionary<string, ComboBoxMember>();
    private EventHandler<Autodesk.Revit.UI.Events.ComboBoxDropDownOpenedEventArgs> m_dropDownOpenedCallback;
    private EventHandler<Autodesk.Revit.UI.Events.ComboBoxDropDownClosedEventArgs> m_dropDownClosedCallback;
    private EventHandler<Autodesk.Revit.UI.Events.ComboBoxCurrentChangedEventArgs> m_currentChangedCallback;

    /// <summary>
    /// Constructor use by internal only.
    /// </summary>
    internal ComboBox(Autodesk.Windows.RibbonCombo item, string parentId)
      : base(item, parentId)
    {
      // The ribbon combo groups its members by their group name.
      m_ItemType = RibbonItemType.ComboBox;

      // Grouping styles separately, looks better.
      item.IsGrouping = true;

      // Subscribed once per wrapper; the ribbon item keeps this wrapper alive through these
      // handlers.
      item.DropDownOpened += onComboBoxDropDownOpened;
      item.DropDownClosed += onComboBoxDropDownClosed;
      item.CurrentChanged += onComboBoxCurrentChanged;
    }

    /// <summary>
    /// This can be used to gain access to the Autodesk.Windows.RibbonCombo object.
    /// </summary>
    ///
    internal Autodesk.Windows.RibbonCombo getComboBox()
    {
      return getRibbonItem() as Autodesk.Windows.RibbonCombo;
    }

    /// <summary>
    /// Check if the new text item has already existed.
    /// </summary>
    /// <param name="newItemName">
    /// New item name.
    /// </param>
    /// <exception cref="Autodesk.Revit.Exceptions.ArgumentException">
    /// The name already exists in ComboBox.
    /// </exception>
    internal void verifyNameExclusive(string newItemName)
    {
      // Names must be unique within one combo box; the check is exact and case-sensitive as the
      // dictionary's default comparer is.
      if (m_ItemsNameDictionary.ContainsKey(newItemName))
      {
        throw new Autodesk.Revit.Exceptions.ArgumentException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonComboBox.cpp", 309, "Autodesk::Revit::UI::ComboBox::verifyNameExclusive"), "The name already exists in ComboBox:" + newItemName, "newItemName");
      }
    }
  }

  /// <summary>
  /// The ComboBoxData holds data for creating a Combobox for a RibbonPanel.
  /// </summary>
  public partial class ComboBoxData : RibbonItemData
  {
    private ImageSource m_image = null;

    /// <summary>
    /// Constructs a new ComboBoxData.
    /// </summary>
    /// <param name="name">The name of ComboBoxData.</param>
    public ComboBoxData(string name) : base(name) { }

    /// <summary>
    /// Create a ComboBox from ComboBoxData.
    /// </summary>
    /// <param name="parentId">
    /// The id of ComboBoxData's parent(RibbonPanel).
    /// </param>
    internal static ComboBox createComboBox(ComboBoxData comboBoxData, string parentId)
    {
      if (null == comboBoxData)
      {
        throw new Autodesk.Revit.Exceptions.ArgumentNullException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonComboBox.cpp", 337, "Autodesk::Revit::UI::ComboBoxData::createComboBox"), "comboBoxData");
      }
      // Only the name is required; a combo box without text is allowed.
      RibbonUtils.checkNullOrEmpty(comboBoxData.Name, "comboBoxData.Name");

      // Create a RibbonCombo Item.
      ComboBox obj = null;
      RvtRibbonCombo combo = new RvtRibbonCombo();
      obj = (new ComboBox(combo, parentId));
      obj.Name = comboBoxData.Name;
      if (null != comboBoxData.Image)
      {
        obj.Image = comboBoxData.Image;
      }

      // It seems to be an issue of RibbonCombo, its tooltip is outer frame of ribbonList.
      if (comboBoxData.ToolTip != null)
      {
        // The tooltip is set directly as well as through setupTooltip below, because the combo
        // shows its tooltip on the outer frame of its list.
        obj.ToolTip = comboBoxData.ToolTip;
      }
      // A RibbonItem issue, with tootip 、description and image.
      {
        obj.setupTooltip(comboBoxData.ToolTip, comboBoxData.LongDescription,comboBoxData.ToolTipImage);
      }

      // It seems to a resourece issue, if not, image does not appear when dropdown open.
      combo.ShowImage = true;

      // The combo starts with no members; they are added afterwards and checked with
      // verifyNameExclusive.
      return obj;
    }
  }
}

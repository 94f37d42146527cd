using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
  /// <summary>
  /// A RadioButtonGroup item in a RibbonPanel contains a group of ToggleButtons.
  /// </summary>
  public class RadioButtonGroup : RibbonItem
  {
    // Use to store ToggleButtons of RadioButtonGroup. Key is ToggleButtons name, value is ToggleButton.
    private Dictionary<string, ToggleButton> m_ItemsNameDictionary = new Dictionary<string, ToggleButton>();

    /// <summary>
    /// Constructor for internal use only.
    /// </summary>
    internal RadioButtonGroup(Autodesk.Windows.RibbonRadioButtonGroup item, string parentId)
        : base(item, parentId)
    {
      // The group is fixed at standard size, vertical layout and visible text.
      m_ItemType = RibbonItemType.RadioButtonGroup;

      item.Size = Autodesk.Windows.RibbonItemSize.Standard;
      item.Orientation = Orientation.Vertical;
      item.ShowText = true;
    }

    /// <summary>
    /// This can be used to gain access to the Autodesk.Windows.RibbonRadioButtonGroup object.
    /// </summary>
    ///
    internal Autodesk.Windows.RibbonRadioButtonGroup getRadioButtonGroup()
    {
      // Null if the wrapped item is not a RibbonRadioButtonGroup.
      return getRibbonItem() as Autodesk.Windows.RibbonRadioButtonGroup;
    }

    /// <summary>
    /// Verifies whether the new item's specific name exists in current radio button group.
    /// </summary>
    /// <param name="newItemName">New item's specific name.</param>
    /// <exception cref="Autodesk.Revit.Exceptions.ArgumentException">
    /// The name already exists in the group.
    /// </exception>
    internal void verifyNameExclusive(string newItemName)
    {
      // Toggle button names must be unique within one group.
      if (m_ItemsNameDictionary.ContainsKey(newItemName))
      {
        throw new Autodesk.Revit.Exceptions.ArgumentException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonRadioButtonGroup.cpp", 124, "Autodesk::Revit::UI::RadioButtonGroup::verifyNameExclusive"), "The name " + newItemName + " already exists in the group.", "newItemName");
      }
    }
  }

  /// <summary>
  /// The RadioButtonGroupData holds data for creating a RadioButtonGroup.
  /// </summary>
  public partial class RadioButtonGroupData : RibbonItemData
  {
    /// <summary>
    /// Create a RadioButtonGroup from RadioButtonGroupData.
    /// </summary>
    /// <param name="parentId">
    /// The id of RadioButtonGroupData's parent.
    /// </param>
    internal static RadioButtonGroup createRadioButtonGroup(RadioButtonGroupData radioButtonGroupData, string parentId)
    {
      if (null == radioButtonGroupData)
      {
        throw new Autodesk.Revit.Exceptions.ArgumentNullException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonRadioButtonGroup.cpp", 137, "Autodesk::Revit::UI::RadioButtonGroupData::createRadioButtonGroup"), "radioButtonGroupData");
      }
      // Only the name is required; tooltip is optional and no text is checked.
      RibbonUtils.checkNullOrEmpty(radioButtonGroupData.Name, "radioButtonGroupData.Name");

      // Create a RibbonRadioButtonGroup Item.
      Autodesk.Windows.RibbonRadioButtonGroup ribbonRadioButtonWindowsItem = new Autodesk.Windows.RibbonRadioButtonGroup();
      RadioButtonGroup returnValue = new RadioButtonGroup(ribbonRadioButtonWindowsItem, parentId);
      returnValue.Name = radioButtonGroupData.Name;
      if (radioButtonGroupData.ToolTip != null)
      {
        returnValue.ToolTip = radioButtonGroupData.ToolTip;
      }

      // Repeats the constructor's layout and adds ShowImage so toggle icons are drawn.
      ribbonRadioButtonWindowsItem.Orientation = Orientation.Vertical;
      ribbonRadioButtonWindowsItem.Size = Autodesk.Windows.RibbonItemSize.Standard;
      ribbonRadioButtonWindowsItem.ShowText = true;
      ribbonRadioButtonWindowsItem.ShowImage = true;

      return returnValue;
    }
  }
}

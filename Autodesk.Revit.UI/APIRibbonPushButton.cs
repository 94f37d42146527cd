using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UIFramework;

namespace Autodesk.Revit.UI
{
  /// <summary>
  /// The PushButton is an item representing a RibbonButton in a panel.
  /// </summary>
  public partial class PushButton : RibbonButton
  {
    private bool m_isInPulldown = false;

    /// <summary>
    /// This can be used to gain access to the Autodesk.Windows.RibbonButton object.
    /// </summary>
    ///
    internal Autodesk.Windows.RibbonButton getRibbonButton()
    {
      return getRibbonItem() as Autodesk.Windows.RibbonButton;
    }

    internal bool isInPulldown
    {
      get { return m_isInPulldown; }
      set { m_isInPulldown = value; }
    }

    /// <summary>
    /// Inside a pulldown the ribbon item's Name is kept equal to the text, so changing the text
    /// also renames the ribbon item.
    /// </summary>
    protected override void setItemText(string text)
    {
      base.setItemText(text);
      if (isInPulldown)
      {
        getRibbonItem().Name = text;
      }
    }
  }

  /// <summary>
  /// The ButtonData holds data for creating a RibbonButton.
  /// </summary>
  public partial class ButtonData : RibbonItemData
  {
    private string m_text = null;
    private ImageSource m_image = null;
    private ImageSource m_largeImage = null;

    /// <summary>
    /// Constructor for internal use only.
    /// </summary>
    protected ButtonData(string name, string text) : base(name)
    {
      // Goes through the Text property so any checks in its setter apply at construction.
      Text = text;
    }
  }

  /// <summary>
  /// The PushButtonData holds data for creating a PushButton.
  /// </summary>
  public partial class PushButtonData : ButtonData
  {
    private string m_className = null;
    private string m_assemblyName = null;
    private string m_availabilityClassName = null;

    /// <summary>
    /// Construct a new PushButtonData object based on the name (unique identifier) and text.
    /// </summary>
    internal PushButtonData(String name, String text) : base(name, text)
    {
    }

    /// <summary>
    /// Create a PushButton from PushButtonData.
    /// </summary>
    /// <param name="parentId">
    /// The id of PushButtonData's parent.
    /// </param>
    internal static PushButton createPushButton(PushButtonData pushButtonData, bool standardSize, string parentId)
    {
      if (pushButtonData == null)
      {
        throw new Autodesk.Revit.Exceptions.ArgumentNullException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonPushButton.cpp", 341, "Autodesk::Revit::UI::PushButtonData::createPushButton"), "pushButtonData");
      }
      // A push button must name the assembly and class that run its command; the name and text are
      // not checked here.
      RibbonUtils.checkNullOrEmpty(pushButtonData.AssemblyName, "pushButtonData.AssemblyName");
      RibbonUtils.checkNullOrEmpty(pushButtonData.ClassName, "pushButtonData.ClassName");

      // Sizing and the remaining setup happen in createButton, which uses standardSize.
      return createButton(pushButtonData, standardSize, parentId);
    }
  }

  /// <summary>
  /// The PulldownButton is an item representing a RibbonButton containing a set of other InternalBaseButtons.
  /// The internal collection may include a PushButton. When not in collapsed mode, clicking the RibbonButton
  /// area to access the indivual PushButtons. When in collapsed mode clicking on the PulldownButton opens the
  /// contained RibbonPanel in a floating window. In cases where you would like to show not only the list of
  /// PushButtons but also some description of it or if you want the look and feel to be a contextual HelpButton
  /// then use the PulldownDataButton instead.
  /// </summary>
  public partial class PulldownButton : RibbonButton
  {
    // Use dictionary to store buttons for fast locate based on text.
    internal Dictionary<string, PushButton> m_ItemsNameDictionary = new Dictionary<string, PushButton>();

    internal PulldownButton(Autodesk.Windows.RibbonSplitButton item, string parentId)
        : base(item, parentId)
    {
      m_ItemType = RibbonItemType.PulldownButton;
    }

    /// <summary>
    /// This can be used to gain access to the Autodesk.Windows.RibbonSplitButton object.
    /// </summary>
    ///
    internal Autodesk.Windows.RibbonSplitButton getPulldownButton()
    {
      return getRibbonItem() as Autodesk.Windows.RibbonSplitButton;
    }

    /// <summary>
    /// Verifies whether the new pushbutton's specific name exists in current pull down button.
    /// </summary>
    /// <param name="newItemName">New pushbutton's specific name.</param>
    /// <exception cref="Autodesk.Revit.Exceptions.ArgumentException">
    /// The name already exists in pulldown.
    /// </exception>
    internal void verifyNameExclusive(string newItemName)
    {
      // Push button names must be unique within one pulldown.
      if (m_ItemsNameDictionary.ContainsKey(newItemName))
      {
        throw new Autodesk.Revit.Exceptions.ArgumentException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonPulldownButton.cpp", 79, "Autodesk::Revit::UI::PulldownButton::verifyNameExclusive"), "The name already exists in pulldown:" + newItemName, "newItemName");
      }
    }
  }

  /// <summary>
  /// The PulldownButtonData holds data for creating a PulldownButton.
  /// </summary>
  public partial class PulldownButtonData : ButtonData
  {
    /// <summary>
    /// Create a PulldownButton from PulldownButtonData.
    /// </summary>
    /// <param name="standardSize">
    /// When stardSize is true, create RibbonPanel display mode is standard-size, called ribbon mode.
    /// Otherwise create a RibbonPanel with smaller width and size called collapsed-size-size or dropdown mode.
    /// </param>
    /// <param name="parentId">
    /// The id of PulldownButtonData's parent.
    /// </param>
    internal static PulldownButton createPulldownButton(PulldownButtonData pulldownButtonData, bool standardSize, string parentId)
    {
      if (null == pulldownButtonData)
      {
        throw new Autodesk.Revit.Exceptions.ArgumentNullException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonPulldownButton.cpp", 97, "Autodesk::Revit::UI::PulldownButtonData::createPulldownButton"), "pulldownButtonData");
      }

      RibbonUtils.checkNullOrEmpty(pulldownButtonData.Name, "pulldownButtonData.Name");
      RibbonUtils.checkNullOrEmpty(pulldownButtonData.Text, "pulldownButtonData.Text");

      // create a command type button
      Autodesk.Windows.RibbonSplitButton ribbonButton = new Autodesk.Windows.RibbonSplitButton();
      PulldownButton obj = new PulldownButton(ribbonButton, parentId);

      // A pulldown has no split part and does not follow the current item, unlike SplitButton.
      ribbonButton.IsSplit = false;
      ribbonButton.IsSynchronizedWithCurrentItem = false;
      obj.Name = pulldownButtonData.Name;
      obj.ItemText = pulldownButtonData.Text;

      if (null != pulldownButtonData.Image)
      {
        obj.Image = pulldownButtonData.Image;
      }

      if (null != pulldownButtonData.LargeImage)
      {
        obj.LargeImage = pulldownButtonData.LargeImage;
      }

      // A RibbonItem issue, with tootip 、description and image.
      {
        obj.setupTooltip(pulldownButtonData.ToolTip, pulldownButtonData.LongDescription, pulldownButtonData.ToolTipImage);
      }

      ContextualHelp h = pulldownButtonData.GetContextualHelp();
      if (h != null)
      {
        obj.SetContextualHelp(h);
      }

      // Setup panel's diplay mode, Standard mode or Dropdown mode.
      if (standardSize)
      {
        ribbonButton.Orientation = Orientation.Horizontal;
        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Large;
      }
      else
      {
        ribbonButton.Orientation = Orientation.Vertical;
        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Standard;
      }

      // Cross works.
      ribbonButton.ShowText = true;
      ribbonButton.ShowImage = true;

      return obj;
    }
  }

  /// <summary>
  /// The SplitButtons is an item representing a RibbonButton containing a set of other InternalBaseButtons.
  /// It has multiple internal PushButtons, but only one is shown as the smallImage within the tool bar.  If the
  /// user click on the smallImage, the item associated with the associated CommandData will be executed and that
  /// PushButton will be visible within the toolbar.  The icon for the SplitButtons will now change to absolutely
  /// match the PushButtons within the SplitButton.
  /// </summary>
  public class SplitButton : PulldownButton
  {
    private bool m_isSynchronizedWithCurrentItem = true;

    internal SplitButton(Autodesk.Windows.RibbonSplitButton item, string parentId)
        : base(item, parentId)
    {
      // These flags override the pulldown defaults so the button shows and runs its current
      // member.
      getPulldownButton().IsSplit = true;
      getPulldownButton().IsSynchronizedWithCurrentItem = true;

      // Subscribed once at construction so the current-item rule below applies for the button's
      // lifetime.
      getPulldownButton().CurrentChanged += new EventHandler<Autodesk.Windows.RibbonPropertyChangedEventArgs>(this.onCurrentChanged);
      m_ItemType = RibbonItemType.SplitButton;
    }

    // It's triggered when current button changed.
    // Set up the first one current if the IsSynchronizedWithCurrentItem
    // is false ~ CurrentItem wont synchronize with Splitbutton.
    private void onCurrentChanged(Object sender, Autodesk.Windows.RibbonPropertyChangedEventArgs e)
    {
      // When synchronisation is off, the first member is always restored as current; an empty
      // button is left alone.
      if (!m_isSynchronizedWithCurrentItem && GetItems().Count > 0)
      {
        getPulldownButton().Current = GetItems()[0].getRibbonItem();
      }
    }
  }

  /// <summary>
  /// The SplitButtonData holds data for creating a SplitButton.
  /// </summary>
  public partial class SplitButtonData : PulldownButtonData
  {
    /// <summary>
    /// Create a SplitButton from SplitButtonData.
    /// </summary>
    /// <param name="standardSize">
    /// When stardSize is true, create RibbonPanel display mode is standard-size, called ribbon mode.
    /// Otherwise create a RibbonPanel with smaller width and size called collapsed-size-size or dropdown mode.
    /// </param>
    /// <param name="parentId">
    /// The id of PulldownButtonData's parent.
    /// </param>
    internal static SplitButton createSplitButton(SplitButtonData splitButtonData, bool standardSize, string parentId)
    {
      if (null == splitButtonData)
      {
        throw new Autodesk.Revit.Exceptions.ArgumentNullException(new Autodesk.Revit.Exceptions.FunctionId("D:\\Ship\\2021_px64\\Source\\API\\RevitAPIUI\\Objects\\APIRibbonSplitButton.cpp", 103, "Autodesk::Revit::UI::SplitButtonData::createSplitButton"), "splitButtonData");
      }

      RibbonUtils.checkNullOrEmpty(splitButtonData.Name, "splitButtonData.Name");
      RibbonUtils.checkNullOrEmpty(splitButtonData.Text, "splitButtonData.Text");

      // create a command type button
      Autodesk.Windows.RibbonSplitButton ribbonButton = new Autodesk.Windows.RibbonSplitButton();
      SplitButton obj = new SplitButton(ribbonButton, parentId);

      obj.Name = splitButtonData.Name;
      obj.ItemText = splitButtonData.Text;

      if (null != splitButtonData.Image)
      {
        obj.Image = splitButtonData.Image;
      }

      if (null != splitButtonData.LargeImage)
      {
        obj.LargeImage = splitButtonData.LargeImage;
      }

      // As for a pulldown: tooltip, long description, tooltip image and contextual help.
      {
        obj.setupTooltip(splitButtonData.ToolTip, splitButtonData.LongDescription, splitButtonData.ToolTipImage);
      }

      ContextualHelp h = splitButtonData.GetContextualHelp();
      if (h != null)
      {
        obj.SetContextualHelp(h);
      }

      // Setup panel's diplay mode, Standard mode or Dropdown mode.
      if (standardSize)
      {
        ribbonButton.Orientation = Orientation.Horizontal;
        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Large;
      }
      else
      {
        ribbonButton.Orientation = Orientation.Vertical;
        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Standard;
      }

      // Cross works.
      ribbonButton.ShowText = true;
      ribbonButton.ShowImage = true;

      return obj;
    }
  }
}

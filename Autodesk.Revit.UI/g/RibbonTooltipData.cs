using System.Windows;
using System.Windows.Media;

namespace g
{
  /// <summary>
  /// Ribbon item tooltip data.
  /// </summary>
  internal class RibbonTooltipData
  {
    /// <summary>
    /// Stores the three values as given; null is accepted for any of them.
    /// </summary>
    public RibbonTooltipData(string content, string expendedConent, ImageSource image)
    {
      m_content = content;
      m_ExpendedContent = expendedConent;
      m_expendedImage = image;
    }

    /// <summary>
    /// Tooltip content, must be equipped for a ribbon item. This text content is displayed when mouse hover for 1 second.
    /// </summary>
    public string Content
    {
      // Shown on hover; callers are expected to supply it for every ribbon item.
      get { return m_content; }
      set { m_content = value; }
    }

    /// <summary>
    /// Short descriptive text content.
    /// </summary>
    public string ExpendedContent
    {
      get { return m_ExpendedContent; }
      set { m_ExpendedContent = value; }
    }

    /// <summary>
    /// Illustration image. For example, a image to show command usage.
    /// </summary>
    public ImageSource ExpendedImage
    {
      get { return m_expendedImage; }
      set { m_expendedImage = value; }
    }

    private string m_content;
    private string m_ExpendedContent;
    private ImageSource m_expendedImage;
  }
}

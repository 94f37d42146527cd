/*
 * Supplies the ribbon's pane, tab, panel and push button strings, each looked up in Resource by
 * key on every read. Most button labels turn stored backslash-r-backslash-n sequences into real
 * line breaks, so one stored value can span two lines on a button.
 */
namespace Telvino.Update.SharedResources
{
	public struct RibbonData
	{
		/// <summary>
		/// Pane ids and names come in pairs: a main pane here and a hanger pane below.
		/// </summary>
		public string PaneId => Resource.GetVariable("PaneId");

		public string PaneName => Resource.GetVariable("PaneName");

		public string HangerPaneId => Resource.GetVariable("HangerPaneId");

		public string HangerPaneName => Resource.GetVariable("HangerPaneName");

		public string RibbonTabName => Resource.GetVariable("RibbonTabName");

		public string RibbonPanelName => Resource.GetVariable("RibbonPanelName");

		/// <summary>
		/// Each button has a Name, Text and ToolTip entry, keyed as PushButtonDataName,
		/// PushButtonDataText or PushButtonToolTip plus the button's suffix.
		/// </summary>
		public string PushButtonDataNamePanel => Resource.GetVariable("PushButtonDataNamePanel");

		/// <summary>
		/// The pattern is the four literal characters backslash, r, backslash, n; a stored
		/// Sync\r\nPanel becomes Sync, a CRLF, then Panel. If the lookup yields null, Replace
		/// throws a NullReferenceException.
		/// </summary>
		public string PushButtonDataTextPanel => Resource.GetVariable("PushButtonDataTextPanel").Replace("\\r\\n", "\r\n");

		public string PushButtonToolTipPanel => Resource.GetVariable("PushButtonToolTipPanel");

		public string PushButtonDataNameActivate => Resource.GetVariable("PushButtonDataNameActivate");

		public string PushButtonDataTextActivate => Resource.GetVariable("PushButtonDataTextActivate").Replace("\\r\\n", "\r\n");

		public string PushButtonToolTipActivate => Resource.GetVariable("PushButtonToolTipActivate");

		public string PushButtonDataNameContact => Resource.GetVariable("PushButtonDataNameContact");

		public string PushButtonDataTextContact => Resource.GetVariable("PushButtonDataTextContact").Replace("\\r\\n", "\r\n");

		public string PushButtonToolTipContact => Resource.GetVariable("PushButtonToolTipContact");

		public string PushButtonDataNameLibraryManager => Resource.GetVariable("PushButtonDataNameLibraryManager");

		public string PushButtonDataTextLibraryManager => Resource.GetVariable("PushButtonDataTextLibraryManager").Replace("\\r\\n", "\r\n");

		public string PushButtonToolTipLibraryManager => Resource.GetVariable("PushButtonToolTipLibraryManager");

		public string PushButtonDataNameGetAQuote => Resource.GetVariable("PushButtonDataNameGetAQuote");

		public string PushButtonDataTextGetAQuote => Resource.GetVariable("PushButtonDataTextGetAQuote").Replace("\\r\\n", "\r\n");

		public string PushButtonToolTipGetAQuote => Resource.GetVariable("PushButtonToolTipGetAQuote");

		public string PushButtonDataNameTemplates => Resource.GetVariable("PushButtonDataNameTemplates");

		public string PushButtonDataTextTemplates => Resource.GetVariable("PushButtonDataTextTemplates").Replace("\\r\\n", "\r\n");

		public string PushButtonToolTipTemplates => Resource.GetVariable("PushButtonToolTipTemplates");

		public string PushButtonDataNameHangerManager => Resource.GetVariable("PushButtonDataNameHangerManager");

		public string PushButtonDataTextHangerManager => Resource.GetVariable("PushButtonDataTextHangerManager").Replace("\\r\\n", "\r\n");

		public string PushButtonToolTipHangerManager => Resource.GetVariable("PushButtonToolTipHangerManager");

		public string PushButtonDataNameSettings => Resource.GetVariable("PushButtonDataNameSettings");

		/// <summary>
		/// The Settings and BOMExport labels skip the replacement, so any escape sequence in their
		/// stored text shows literally, and a null lookup passes through as null.
		/// </summary>
		public string PushButtonDataTextSettings => Resource.GetVariable("PushButtonDataTextSettings");

		public string PushButtonToolTipSettings => Resource.GetVariable("PushButtonToolTipSettings");

		public string PushButtonDataNameBOMExport => Resource.GetVariable("PushButtonDataNameBOMExport");

		public string PushButtonDataTextBOMExport => Resource.GetVariable("PushButtonDataTextBOMExport");

		public string PushButtonToolTipBOMExport => Resource.GetVariable("PushButtonToolTipBOMExport");

		public string PushButtonDataNameAutoCoupling => Resource.GetVariable("PushButtonDataNameAutoCoupling");

		/// <summary>
		/// AutoCoupling goes back to the line-break replacement used by the other labels.
		/// </summary>
		public string PushButtonDataTextAutoCoupling => Resource.GetVariable("PushButtonDataTextAutoCoupling").Replace("\\r\\n", "\r\n");

		public string PushButtonToolTipAutoCoupling => Resource.GetVariable("PushButtonToolTipAutoCoupling");
	}
}

namespace Telvino.Update.SharedResources
{
	/// <summary>
	/// Icons of the system message boxes; callers take the property name as the box's title.
	/// </summary>
	public struct SystemIcons
	{
		public static System.Drawing.Icon Exclamation => System.Drawing.SystemIcons.Exclamation;
	}
}

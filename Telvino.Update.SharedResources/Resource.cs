namespace Telvino.Update.SharedResources;

using System.Drawing;
using System.Resources;
using System.Reflection;

public class Resource
{
	private static Resource? Instance;
	public ResourceManager Manager;

	public static string Environment => GetVariable("Environment");

	private Resource()
	{
		// The base name must match the embedded resx path.
		Manager = new ResourceManager(
			"Telvino.Update.SharedResources.Resources.Variables.Resources",
			Assembly.GetExecutingAssembly()
		);
	}
	public static Resource GetInstance()
	{
		Instance ??= new Resource();

		return Instance;
	}
	/// <summary>
	/// Gets a string variable from the resx file
	/// </summary>
	public static string GetVariable(string variableName)
	{
		return
			GetInstance().Manager.GetString(variableName);
	}
	/// <summary>
	/// Gets an image from the resx file
	/// </summary>
	public static Bitmap GetImage(string objectName)
	{
		// Yields null when the entry is absent or is not a Bitmap.
		return
			GetInstance().Manager.GetObject(objectName) as Bitmap;
	}
	/// <summary>
	/// Gets a file (binary) from the resx file
	/// </summary>
	public static byte[] GetFile(string objectName)
	{
		return
			GetInstance().Manager.GetObject(objectName) as byte[];
	}

	public static bool IsProductionEnvironment()
	{
		// Case-sensitive ordinal match, so only exactly "PROD" counts; a missing Environment
		// entry makes this throw.
		return 
			Environment.Equals("PROD");
	}
}

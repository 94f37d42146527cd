// Stand-in for the Revit API (the host program): the running Revit session. The host sets who is
// signed in to Autodesk and which version runs.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public static bool IsLoggedIn { get; set; }

        /// <summary>
        /// Empty when nobody is signed in.
        /// </summary>
        public string LoginUserId { get; set; } = "";

        public string VersionNumber { get; set; } = "2026";
    }
}

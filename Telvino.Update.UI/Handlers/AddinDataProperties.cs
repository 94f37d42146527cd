using Autodesk.Revit.UI;

namespace Telvino.Update.UI.Handlers
{
    /// <summary>
    /// The running add-in's handle on the host: its UIApplication and a RevitTask that runs work
    /// in the host's API context. The toolbar's start calls SetUp once, in an API context.
    /// </summary>
    public class AddinDataProperties
    {
        private static AddinDataProperties _instance;

        public UIApplication uiapp { get; private set; }

        public RevitTask RvtTask { get; private set; }

        public static void SetUp(UIApplication uiApplication)
        {
            _instance = new AddinDataProperties
            {
                uiapp = uiApplication,
                RvtTask = new RevitTask()
            };
        }

        public static AddinDataProperties GetAddinDataProperties()
        {
            return _instance;
        }
    }
}

using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(RalvaNo.AutoCAD.RalvaNoApplication))]

namespace RalvaNo.AutoCAD
{
    /// <summary>
    /// What AutoCAD calls when it loads the plug-in and when it closes.
    /// </summary>
    public sealed class RalvaNoApplication : IExtensionApplication
    {
        /// <summary>
        /// Nothing to do at load: the services are created by the first command that needs them.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// A downloaded update installs when AutoCAD closes, as RALVANOVERSION and the palette
        /// promise.
        /// </summary>
        public void Terminate()
        {
            try
            {
                RalvaNoHost.Updater.LaunchPendingInstaller();
            }
            catch (System.Exception)
            {
                // Closing AutoCAD must never fail over the update.
            }
        }
    }
}

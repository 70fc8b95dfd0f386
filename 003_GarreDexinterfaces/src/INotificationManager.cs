/*
 * Declares creating notification builders, showing content under an app ID and tag with an
 * optional group and popup suppression, counting and removing shown items, and registering or
 * unregistering an activator by class ID.
 */
namespace GarreDex.interfaces
{
    public interface INotificationManager
    {
        INotification Create();

        void Show(
            string content,
            string appId,
            string tag,
            bool suppressPopup = false,
            string group = null);

        int GetCount(string appId);

        void Remove(string appId = null, string group = null, string tag = null);

        void RegisterActivator(
            string commandLine,
            string CLSID,
            string appId,
            string shortcutPath,
            bool additionalDataOnly);

        void UnregisterActivator(string CLSID);
    }
}

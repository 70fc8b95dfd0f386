/*
 * Declares showing the main UI, optionally at a named page, and closing it.
 */
namespace GarreDex.interfaces
{
    public interface IMainUIManager
    {
        void Show(string page = null);
        void Close();
    }
}

/*
 * Declares launching a path with a command-line string, reporting a bool.
 */
namespace GarreDex.interfaces
{
    public interface ILauncher
    {
        bool Launch(
            string path,
            string commandLineArgs);
    }
}

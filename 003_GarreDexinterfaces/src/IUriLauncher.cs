/*
 * Declares opening a URI, with a browser argument that defaults to null.
 */
using System;

namespace GarreDex.interfaces
{
    public interface IUriLauncher
    {
        void Launch(Uri uri, BrowserID? browser = null);
    }
}

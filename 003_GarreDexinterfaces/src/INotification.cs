/*
 * Declares a fluent notification builder: each Add call returns the builder for chaining, and the
 * result is read as native content.
 */
using System;

namespace GarreDex.interfaces
{
    public interface INotification
    {
        INotification AddTitle(string text);
        INotification AddContent(string text);
        INotification AddArguments(string text);
        INotification AddLogo(Uri uri);

        INotification AddAction(string content, string arguments);

        string NativeContent { get; }
    }
}

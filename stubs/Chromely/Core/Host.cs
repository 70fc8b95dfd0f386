// Stand-in for Chromely.Core.Host: the window and native-host contracts and the custom window style.
namespace Chromely.Core.Host
{
    public interface IChromelyWindow
    {
        void Minimize();
        void Close();
    }

    public interface IChromelyNativeHost
    {
        IntPtr Handle { get; }
    }

    public class WindowCustomStyle
    {
        public WindowCustomStyle(uint baseStyle, uint baseExStyle)
        {
        }
    }
}

/*
 * Abstracts the CEF runtime call that turns on high-DPI support.
 */
namespace ATMain.Configuration
{
    public interface ICefRuntimeAbstractions
    {
        void GetEnableDpiSupport();
    }
}

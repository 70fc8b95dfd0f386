/*
 * Declares a cancellable onboarding run for an optional browser, and a login-complete callback.
 */
using System.Threading.Tasks;
using System.Threading;

namespace GarreDex.interfaces
{
    public interface IPrivateEmailOnboardHelper
    {
        Task OnboardAsync(BrowserID? browser, CancellationToken ct);
        void LoginCompleteCallback();
    }
}

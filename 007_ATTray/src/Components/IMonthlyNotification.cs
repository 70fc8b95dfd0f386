/*
 * Declares three notification contracts, each one a parameterless void method that a component
 * calls to evaluate or raise a toaster.
 */
using Microsoft.Extensions.Configuration;

namespace ATTray.Components
{
    public interface IMonthlyNotification
    {
        void Evaluate();
    }

    public interface IExtensionNotification
    {
        void FireToaster();
    }

    public interface ISubscriptionStateNotification
    {
        void TriggerSubscriptionStateToaster();
    }
}

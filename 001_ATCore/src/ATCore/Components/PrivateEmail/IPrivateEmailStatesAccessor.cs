namespace ATCore.Components.PrivateEmail
{
    /// <summary>
    /// Describes a class that can read and write back the latest PE information retrieved from N360/NAP (see <see cref="PrivateEmailStates"/>)
    ///
    /// It acts as a shared property within DI, configured in services.cs on Tray startup:
    /// services.AddSingleton<IPrivateEmailStatesAccessor, InMemoryPrivateEmailStatesAccessor>();
    ///
    /// Every service such as SubscriptionHelper that injects this will take ownership on this same instance:
    /// public SubscriptionHelper(
    ///     IPrivateEmailStatesAccessor peStates,
    ///     IActivationHelper activationHelper)
    /// </summary>
    public interface IPrivateEmailStatesAccessor
    {
        /// <summary>
        /// Raw JSON form of the states; registered as a singleton, so every injecting service
        /// shares this one instance.
        /// </summary>
        string StatesJson { get; set; }

        PrivateEmailStates States { get; set; }
    }
}

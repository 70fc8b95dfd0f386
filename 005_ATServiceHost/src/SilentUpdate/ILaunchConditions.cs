namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// Conditions that must hold before the installer is started.
    /// </summary>
    interface ILaunchConditions
    {
        bool IsMainUIRunning();
    }
}

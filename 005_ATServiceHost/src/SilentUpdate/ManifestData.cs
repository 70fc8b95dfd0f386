namespace ATServiceHost.SilentUpdate
{
    /// <summary>
    /// The fields read from the update manifest ({pvl}.json): "url", "sha256sum" and "version".
    /// </summary>
    interface IManifestData
    {
        string InstallerFile { get; }
        string Sha256Hash { get; }
        string Version { get; }
    }

    internal class ManifestData : IManifestData
    {
        public string InstallerFile { get; set; }

        public string Sha256Hash { get; set; }

        public string Version { get; set; }
    }
}

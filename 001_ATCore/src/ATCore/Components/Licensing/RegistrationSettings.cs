namespace ATCore.Components.Licensing
{
    /// <summary>
    /// RegistrationSettings Class
    /// </summary>
    public class RegistrationSettings
    {
        /// <summary>
        /// Domain url
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Redirect Uri
        /// </summary>
        public string RedirectUri { get; set; }
    }
}

namespace ATCore.Components.Licensing
{
    /// <summary>
    /// NSLSettings class for HttpClient
    /// </summary>
    public class NSLSettings
    {
        /// <summary>
        /// Host url
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The unique user agent for HttpClient request
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// Client id
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Redirect Uri
        /// </summary>
        public string RedirectUri { get; set; }

        /// <summary>
        /// Token refresh interval in hours
        /// </summary>
        public double TokensRefreshIntervalInHours { get; set; }

        /// <summary>
        /// Code to Autologin in NSL
        /// </summary>
        public string OTTOKEN { get; set; }
    }
}

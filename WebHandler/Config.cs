namespace WebHandler
{
    /// <summary>
    /// Addresses of the portal's launcher API. Every address stands on LauncherAPIUrl, so pointing
    /// that one value at another host moves all calls there. SiteChatBaseUrl can also be set on its
    /// own: an empty value switches off every site call (see ChatClass.SiteEnabled), and null gives
    /// back the address built from LauncherAPIUrl.
    /// </summary>
    public static class Config
    {
        public static string LauncherAPIUrl { get; set; } = "https://portal.example/api/launcher";

        /// <summary>Form endpoint of the application API: every "type" request and the chat fallbacks.</summary>
        public static string AppUrl => LauncherAPIUrl + "/app";

        private static string _siteChatBaseUrl;
        public static string SiteChatBaseUrl
        {
            get => _siteChatBaseUrl ?? LauncherAPIUrl + "/chat";
            set => _siteChatBaseUrl = value;
        }

        public static string SiteVotingBaseUrl => LauncherAPIUrl + "/voting";
        public static string SiteMainCharacterUrl => LauncherAPIUrl + "/main-character";
    }
}

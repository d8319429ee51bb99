namespace Jalrarix.Core;

/// <summary>
/// Paramètres de l'application, remplis par IConfiguration.Bind depuis les sections racines App et Api.
/// </summary>
public class AppSettings
{
    public AppSection App { get; set; } = new();
    public ApiSection Api { get; set; } = new();

    public class AppSection
    {
        public string Version { get; set; } = string.Empty;
        public string AppDataFolder { get; set; } = "Jalrarix";
    }

    public class ApiSection
    {
        private string? _baseUrl;

        /// <summary>
        /// "Production" → ProductionUrl, sinon LocalUrl.
        /// </summary>
        public string Environment { get; set; } = "Local";
        public string LocalUrl { get; set; } = string.Empty;
        public string ProductionUrl { get; set; } = string.Empty;

        /// <summary>
        /// Suit Api:Environment, sauf si Api:BaseUrl est donné explicitement.
        /// </summary>
        public string BaseUrl
        {
            get => _baseUrl ?? (Environment.Equals("Production", StringComparison.OrdinalIgnoreCase) ? ProductionUrl : LocalUrl);
            set => _baseUrl = value;
        }

        public int TimeoutSeconds { get; set; } = 30;
        public int ConnectivityTimeoutSeconds { get; set; } = 5;
    }
}

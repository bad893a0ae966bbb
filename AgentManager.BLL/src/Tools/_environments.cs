using System.Configuration;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Endpoints and credentials for the remote services. The three addresses come from the
    /// appSettings key of their own name when present, else from the code; the private setters are
    /// empty.
    /// </summary>
    public static class _environments
    {
        #region Servers

        /// <summary>
        /// Server di DIRECTORY REST
        /// </summary>
        public static string ServerDirectoryRestUriPath
        {
            // Base path of the directory REST API, version 3.
            get => ConfigurationManager.AppSettings["ServerDirectoryRestUriPath"] ?? "https://directory.service.example/directory_rest/api/v3";
            private set { }
        }

        /// <summary>
        /// Server di OPEN BUSSINES REST
        /// </summary>
        public static string ServerOpenBussinesUriPath
        {
            get => ConfigurationManager.AppSettings["ServerOpenBussinesUriPath"] ?? "https://business.service.example";
            private set { }
        }

        /// <summary>
        /// Server per ottenere i dati di autenticazione
        /// </summary>
        public static string ServerToken_UriPath
        {
            // Token endpoint; the username, password, client name, secret and API name below are
            // the values sent to it.
            get => ConfigurationManager.AppSettings["ServerToken_UriPath"] ?? "https://auth.service.example/api/token";
            private set { }
        }

        /// <summary>
        /// Server per ottenere i dati di autenticazione
        /// </summary>
        public static string ServerToken_Username
        {
            get => "<USERNAME>";
            private set { }
        }

        /// <summary>
        /// Server per ottenere i dati di autenticazione
        /// </summary>
        public static string ServerToken_Password
        {
            get => "<PASSWORD>";
            private set { }
        }

        /// <summary>
        /// Server per ottenere i dati di autenticazione
        /// </summary>
        public static string ServerToken_ClientSecret
        {
            get => "<CLIENT_SECRET>";
            private set { }
        }

        /// <summary>
        /// Server per ottenere i dati di autenticazione
        /// </summary>
        public static string ServerToken_ClientName
        {
            get => "<CLIENT_ID>";
            private set { }
        }

        /// <summary>
        /// Server per ottenere i dati di autenticazione
        /// </summary>
        public static string ServerToken_ApiName
        {
            // Name of the API scope requested when the token is obtained.
            get => "IbisApi";
            private set { }
        }
        #endregion
    }
}

/*
 * Builds every API URL by appending a fixed route to BaseUrl. BaseUrl is recomputed from the
 * application settings on each property read, so changing those settings redirects the next
 * request.
 */
namespace SyveRel.API
{
    public static class API_Endpoint
    {
        private const string _BaseUrl = "https://signer-api.example/api/";
        private const string _BaseUrlMeuDALDAREN = "https://signer-desktop.example/api/";
        public static string BaseUrl
        {
            get
            {
                // O endereço informado na tela de login, quando há, vale sobre os fixos.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.URLApiPersonalizada))
                    return Properties.Settings.Default.URLApiPersonalizada;
                // Only the exact string "1" selects the second fixed address; any other value,
                // including empty or null, falls back to _BaseUrl.
                return Properties.Settings.Default.MeuDALDAREN == "1" ? _BaseUrlMeuDALDAREN : _BaseUrl;
            }
        }

        #region AUTENTIFICACAO
        /// <summary>
        /// Routes are appended directly, so a custom base address must end with a slash, or the
        /// route is joined onto its last path segment.
        /// </summary>
        public static string Autenticar { get { return BaseUrl + "auth/Login"; } }
        #endregion

        #region Configuração
        public static string ObterConfiguracao { get { return BaseUrl + "configuracao/GetConfiguracao"; } }
        #endregion

        #region Emissão
        public static string ObterNFes { get { return BaseUrl + "emissao/GetEmissoesPendentes"; } }
        public static string EnviarRetornoNFe { get { return BaseUrl + "emissao/SalvarRetornoEmissao"; } }
        #endregion

        #region Eventos
        public static string ObterEventos { get { return BaseUrl + "evento/GetEventosPendentes"; } }
        public static string EnviarRetornoEvento { get { return BaseUrl + "evento/SalvarRetornoEvento"; } }
        #endregion

        #region Inutilização
        public static string ObterInutilizacoes { get { return BaseUrl + "inutilizacao/GetInutilizacoesPendentes"; } }
        public static string EnviarRetornoInutilizacao { get { return BaseUrl + "inutilizacao/SalvarRetornoInutilizacao"; } }
        #endregion
        #region Consulta
        public static string ObterConsultas { get { return BaseUrl + "consulta/GetConsultasPendentes"; } }
        public static string EnviarRetornoConsulta { get { return BaseUrl + "consulta/SalvarRetornoConsulta"; } }
        #endregion
    }
}

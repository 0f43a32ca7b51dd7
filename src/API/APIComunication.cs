/*
 * Talks to the remote API over HTTP on behalf of the desktop client. A lazily created single
 * instance logs in with AES-encrypted credentials. Then, for a given company CNPJ, it fetches the
 * configuration and the pending emissions, events, inutilizações and consultas, and posts each
 * result back. Every call builds a fresh HttpWebRequest from an API_Endpoint URL and adds headers
 * read from application settings plus the running assembly version. Every call ends in
 * ReadResponse, and POSTs first go through WriteRequest. JSON in both directions goes through
 * JSONHelper, and AesCripto turns a string into Base64 AES-CBC ciphertext and back.
 */
using SyveRel.Models;
using SyveRel.Models.NotaFiscalEletronica.Configuracao;
using SyveRel.Models.NotaFiscalEletronica.Consulta;
using SyveRel.Models.NotaFiscalEletronica.Emissao;
using SyveRel.Models.NotaFiscalEletronica.Evento;
using SyveRel.Models.NotaFiscalEletronica.Inutilizacao;
using SyveRel.Utils;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SyveRel.API
{
    /// <summary>
    /// Holds no per-call state: each method creates its own request, so one call's headers or body
    /// never leak into the next.
    /// </summary>
    public class APIComunication
    {
        /// <summary>
        /// The single shared instance, null until GetInstance is first called.
        /// </summary>
        static APIComunication _instance;
        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static APIComunication GetInstance()
        {
            if (_instance == null)
                _instance = new APIComunication();
            return _instance;
        }

        /// <summary>
        /// Private, so GetInstance is the only way to obtain an instance.
        /// </summary>
        APIComunication()
        {

        }

        /// <summary>
        /// Login is the one call that sends no Authorization-Token header; instead the user and
        /// password travel encrypted in headers, and the server reply is deserialized into
        /// AutenticateData and returned without being stored here.
        /// </summary>
        public AutenticateData EfetuaLogin(string user, string pass)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.Autenticar);
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";

            var crypto = new AesCripto();

            // Each credential is encrypted with the same fixed key string, so the header holds
            // Base64 ciphertext, never the plain value.
            request.Headers.Add("User", crypto.Encrypt(user, "ENCRYPTION_KEY_PLACEHOLDER"));
            request.Headers.Add("Pass", crypto.Encrypt(pass, "ENCRYPTION_KEY_PLACEHOLDER"));

            // The running assembly's four-part version is sent with every request to the server.
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // Any HTTP error status surfaces as a WebException from GetResponse inside
            // ReadResponse and propagates to the caller, so there is no null or partial result to
            // check for.
            string responseFromServer = ReadResponse(request);
            var retorno = JSONHelper.Desserializar<AutenticateData>(responseFromServer);
            return retorno;
        }

        /// <summary>
        /// GET that passes the CNPJ in the query string and deserializes the reply into
        /// ConfiguracaoEmpresa; the four get…Aguardando methods below follow this same pattern with
        /// their own endpoint and result type.
        /// </summary>
        public ConfiguracaoEmpresa getConfiguracao(string empresaCNPJ)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.ObterConfiguracao + "?cnpj=" + empresaCNPJ);
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            // Token, user and app are read from the settings at call time, so whatever those
            // settings hold when the request is built is what gets sent.
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            string responseFromServer = ReadResponse(request);
            var retorno = JSONHelper.Desserializar<ConfiguracaoEmpresa>(responseFromServer);
            return retorno;
        }

        public EmissoesEmpresa getEmissoesAguardando(string empresaCNPJ)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.ObterNFes + "?cnpj=" + empresaCNPJ);
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            string responseFromServer = ReadResponse(request);
            var nfes = JSONHelper.Desserializar<EmissoesEmpresa>(responseFromServer);
            return nfes;
        }

        /// <summary>
        /// POST that sends an emission result; the three other EnviaRetorno… methods repeat this
        /// shape for events, inutilizações and consultas.
        /// </summary>
        public string EnviaRetornoEmissao(RetornoEmissao retorno)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.EnviarRetornoNFe);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // The body must be written before ReadResponse, because HttpWebRequest cannot accept a
            // request body once GetResponse has been called.
            WriteRequest(request, JSONHelper.Serializar(retorno));
            string responseFromServer = ReadResponse(request);
            // The server's reply is expected to be a JSON string value, which is unwrapped into a
            // plain .NET string.
            var resposta = JSONHelper.Desserializar<string>(responseFromServer);
            return resposta;
        }

        /// <summary>
        /// Same GET pattern as getConfiguracao, returning the events waiting for this CNPJ.
        /// </summary>
        public EventosEmpresa getEventosAguardando(string empresaCNPJ)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.ObterEventos + "?cnpj=" + empresaCNPJ);
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            string responseFromServer = ReadResponse(request);
            var eventos = JSONHelper.Desserializar<EventosEmpresa>(responseFromServer);
            return eventos;
        }

        /// <summary>
        /// Same POST pattern as EnviaRetornoEmissao, for an event result.
        /// </summary>
        public string EnviaRetornoEvento(RetornoEvento retorno)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.EnviarRetornoEvento);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            WriteRequest(request, JSONHelper.Serializar(retorno));
            string responseFromServer = ReadResponse(request);
            var resposta = JSONHelper.Desserializar<string>(responseFromServer);
            return resposta;
        }

        /// <summary>
        /// Same GET pattern, returning the inutilizações waiting for this CNPJ.
        /// </summary>
        public InutilizacoesEmpresa getInutilizacoesAguardando(string empresaCNPJ)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.ObterInutilizacoes + "?cnpj=" + empresaCNPJ);
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            string responseFromServer = ReadResponse(request);
            var inutilizacoes = JSONHelper.Desserializar<InutilizacoesEmpresa>(responseFromServer);
            return inutilizacoes;
        }

        /// <summary>
        /// Same POST pattern, for an inutilização result.
        /// </summary>
        public string EnviaRetornoInutilizacao(RetornoInutilizacao retorno)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.EnviarRetornoInutilizacao);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            WriteRequest(request, JSONHelper.Serializar(retorno));
            string responseFromServer = ReadResponse(request);
            var resposta = JSONHelper.Desserializar<string>(responseFromServer);
            return resposta;
        }

        /// <summary>
        /// Same GET pattern, returning the consultas waiting for this CNPJ.
        /// </summary>
        public ConsultasEmpresa getConsultasAguardando(string empresaCNPJ)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.ObterConsultas + "?cnpj=" + empresaCNPJ);
            request.Method = "GET";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            string responseFromServer = ReadResponse(request);
            var consultas = JSONHelper.Desserializar<ConsultasEmpresa>(responseFromServer);
            return consultas;
        }

        /// <summary>
        /// Same POST pattern, for a consulta result.
        /// </summary>
        public string EnviaRetornoConsulta(RetornoConsulta retorno)
        {
            var request = (HttpWebRequest)WebRequest.Create(API_Endpoint.EnviarRetornoConsulta);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Headers.Add("Accept-Language", "en-us,en;");
            request.Headers.Add("charset", "iso-8859-1");
            request.Headers.Add("Authorization-Token", Properties.Settings.Default.APIToken);
            request.Headers.Add("User", Properties.Settings.Default.APIUser);
            request.Headers.Add("App", Properties.Settings.Default.APIApp);
            request.Headers.Add("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            WriteRequest(request, JSONHelper.Serializar(retorno));
            string responseFromServer = ReadResponse(request);
            var resposta = JSONHelper.Desserializar<string>(responseFromServer);
            return resposta;
        }

        /// <summary>
        /// Sends the request (or completes it, for POST) and returns the whole response body as
        /// text; parsing is left to the caller.
        /// </summary>
        private string ReadResponse(HttpWebRequest req)
        {
            // A resposta é fechada para devolver a conexão: sem isso o Mono não a libera e, a
            // partir da terceira chamada ao mesmo servidor, as requisições esperam até o timeout.
            using (WebResponse response = req.GetResponse())
            {
                // StreamReader with no encoding argument decodes as UTF-8 and honors a byte-order
                // mark if one is present.
                var reader = new StreamReader(response.GetResponseStream());
                string responseFromServer = reader.ReadToEnd();
                return responseFromServer;
            }
        }

        /// <summary>
        /// Writes the body of a POST; the Method must already be POST, because GetRequestStream on
        /// a GET request throws.
        /// </summary>
        private void WriteRequest(HttpWebRequest httpWebRequest, string requestContent)
        {
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                // The caller passes already-serialized JSON, and it is serialized again here as
                // the data member of an anonymous object. The body is therefore an object whose
                // data field holds the payload's JSON text as a string.
                string json = JSONHelper.Serializar(new { data = requestContent });

                streamWriter.Write(json);
                // Closing the stream marks the body as complete, so the following GetResponse call
                // can send it.
                streamWriter.Flush();
                streamWriter.Close();
            }
        }
    }

    /// <summary>
    /// Provides functions to encrypt and decrypt strings.
    /// </summary>
    internal class AesCripto
    {
        /// <summary>
        /// Configures & creates a RijndaelManaged object.
        /// </summary>
        /// <param name="secretKey">Encryption key.</param>
        /// <returns>Configured RijndaelManaged object.</returns>
        private RijndaelManaged GetRijndaelManaged(String secretKey)
        {
            // The key is always exactly 16 bytes (AES-128). UTF-8 key bytes are copied up to that
            // length, so longer keys are truncated and shorter ones are zero-padded. For example,
            // a 5-character ASCII key fills bytes 0–4 and leaves bytes 5–15 at zero.
            var keyBytes = new Byte[16];
            var secretKeyBytes = Encoding.UTF8.GetBytes(secretKey);
            Array.Copy(secretKeyBytes, keyBytes, Math.Min(keyBytes.Length, secretKeyBytes.Length));
            // Encrypt and Decrypt build this object from the same key string, so they only
            // round-trip when given the same key. Both the Key and the IV are taken from keyBytes.
            return new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                KeySize = 128,
                BlockSize = 128,
                Key = keyBytes,
                IV = keyBytes
            };
        }

        /// <summary> 
        /// Encrypts the data in a specified byte array.
        /// </summary>
        /// <param name="plainBytes">Data to encrypt.</param>
        /// <param name="rijndaelManaged">Configured RijndaelManaged object.</param>
        /// <returns>The encrypted data.</returns>
        private byte[] Encrypt(byte[] plainBytes, RijndaelManaged rijndaelManaged)
        {
            // TransformFinalBlock processes the whole input in one call and applies PKCS7 padding,
            // which always adds 1 to 16 bytes.
            var encryptor = rijndaelManaged.CreateEncryptor();
            return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        }

        /// <summary> 
        /// Decrypts the data in a specified byte array.
        /// </summary>
        /// <param name="encryptedData">Data to decrypt.</param>
        /// <param name="rijndaelManaged">Configured RijndaelManaged object.</param>
        /// <returns>The deccrypted data.</returns>
        private byte[] Decrypt(byte[] encryptedData, RijndaelManaged rijndaelManaged)
        {
            // Padding is checked and removed here, so ciphertext made with a different key usually
            // fails with a CryptographicException instead of returning text.
            var decryptor = rijndaelManaged.CreateDecryptor();
            return decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
        }

        /// <summary> 
        /// Encrypts the data in a specified string.
        /// </summary>
        /// <param name="plainText">String to encrypt.</param>
        /// <param name="key">Encryption key.</param>
        /// <returns>The encrypted string as base64.</returns>
        public string Encrypt(String plainText, String key)
        {
            // A null plainText makes GetBytes throw. A 5-byte input pads to 16 ciphertext bytes
            // and yields 24 Base64 characters, while a 16-byte input pads to 32 bytes and yields
            // 44 characters.
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(Encrypt(plainBytes, GetRijndaelManaged(key)));
        }

        /// <summary> 
        /// Decrypts the data in a specified string.
        /// </summary>
        /// <param name="encryptedText">String to decrypt.</param>
        /// <param name="key">Encryption key.</param>
        /// <returns>The decrypted string.</returns>
        public string Decrypt(String encryptedText, String key)
        {
            // Input that is not valid Base64 throws a FormatException before any decryption is
            // attempted.
            var encryptedBytes = Convert.FromBase64String(encryptedText);
            return Encoding.UTF8.GetString(Decrypt(encryptedBytes, GetRijndaelManaged(key)));
        }
    }
}

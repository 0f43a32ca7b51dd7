using SyveRel.Stubs;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyveRel.Tests
{
    /// <summary>
    /// Os substitutos do ERP e da SEFAZ, iniciados uma vez para todos os testes, em portas livres de
    /// 127.0.0.1, e o certificado de teste que stubs/certificado.sh pôs no repositório do usuário.
    /// </summary>
    public static class Ambiente
    {
        public static readonly string Pasta = Path.Combine(Path.GetTempPath(), "syverel-testes-" + Guid.NewGuid().ToString("N"));
        public static readonly ServidorErp Erp;
        public static readonly ServidorSefaz Sefaz;
        public static readonly string UrlApi;
        public const string Cnpj = "11222333000181";

        static Ambiente()
        {
            var portaSefaz = PortaLivre();
            Sefaz = new ServidorSefaz(portaSefaz);
            Sefaz.Iniciar();
            var portaErp = PortaLivre();
            UrlApi = "http://127.0.0.1:" + portaErp + "/api/";
            Erp = new ServidorErp(Pasta, portaErp, portaSefaz);
            Erp.Iniciar();
        }

        public static int PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        public static X509Certificate2 Certificado()
        {
            var store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            var certificado = store.Certificates.OfType<X509Certificate2>().First(c => c.Subject.Contains(":" + Cnpj) && c.HasPrivateKey);
            store.Close();
            return certificado;
        }

        /// <summary>
        /// Limpa as configurações salvas e a fila do ERP
        /// </summary>
        public static void Reiniciar()
        {
            var s = Properties.Settings.Default;
            s.APIToken = s.APIUser = s.APIApp = s.IdentificacaoCertificado = s.IniciarComWindows = string.Empty;
            s.URLApiPersonalizada = UrlApi;
            s.Save();
            foreach (var arquivo in Directory.GetFiles(Erp.PastaPendentes).Concat(Directory.GetFiles(Erp.PastaRetornos)))
                File.Delete(arquivo);
        }

        /// <summary>
        /// Login direto pela API, como TelaLogin o faz, para os testes que começam já logados
        /// </summary>
        public static void Logar()
        {
            Reiniciar();
            var dados = API.APIComunication.GetInstance().EfetuaLogin("teste", "senha123");
            Properties.Settings.Default.APIToken = dados.Token;
            Properties.Settings.Default.APIUser = dados.User;
            Properties.Settings.Default.APIApp = dados.App;
        }

        public static object Campo(object objeto, string nome) =>
            objeto.GetType().GetField(nome, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(objeto);

        public static object Chamar(object objeto, string metodo, params object[] argumentos) =>
            objeto.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(objeto, argumentos);

        /// <summary>
        /// Responde às janelas modais que se abrirem enquanto a ação corre (o que um usuário faria),
        /// com um temporizador do próprio laço de mensagens da janela modal
        /// </summary>
        public static void ComJanelas(Action acao, Func<Form, bool> responder)
        {
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (var janela in Application.OpenForms.OfType<Form>().ToList())
                    if (janela.Modal && janela.Visible && responder(janela))
                        break;
            };
            timer.Start();
            try { acao(); }
            finally { timer.Stop(); timer.Dispose(); }
        }

        public static Control Controle(Form janela, string nome) => janela.Controls.Find(nome, true).First();

        /// <summary>
        /// Põe um pedido na pasta de pendentes do ERP, como um usuário faria
        /// </summary>
        public static void Pedir(string tipo, string id, object campos)
        {
            var pedido = Newtonsoft.Json.Linq.JObject.FromObject(campos);
            pedido["Tipo"] = tipo;
            pedido["IdDaldaren"] = id;
            pedido["CNPJEmissor"] = Cnpj;
            File.WriteAllText(Path.Combine(Erp.PastaPendentes, id + ".json"), pedido.ToString());
        }

        /// <summary>
        /// O retorno que o ERP guardou para o pedido
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject Retorno(string grupo, string id) =>
            Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Erp.PastaRetornos, grupo + "-" + id + ".json")));

        /// <summary>
        /// Chave de acesso de 44 dígitos do modelo e número dados, da empresa do certificado
        /// </summary>
        public static string Chave(string modelo, int numero) => "352612" + Cnpj + modelo + "001" + numero.ToString("D9") + "1" + "12345678" + "0";

        public static string NFe(string chave, string tpEmis = "1") =>
            "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe versao=\"4.00\" Id=\"NFe" + chave + "\"><ide><cUF>35</cUF><mod>" + chave.Substring(20, 2) +
            "</mod><dhEmi>2026-12-14T10:00:00-03:00</dhEmi><tpEmis>" + tpEmis + "</tpEmis><tpAmb>2</tpAmb></ide><emit><CNPJ>" + Cnpj +
            "</CNPJ></emit><dest><CPF>12345678909</CPF></dest><total><ICMSTot><vICMS>1.80</vICMS><vNF>12.50</vNF></ICMSTot></total></infNFe></NFe>";

        public static string MDFe(string chave) =>
            "<MDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\"><infMDFe versao=\"3.00\" Id=\"MDFe" + chave + "\"><ide><cUF>35</cUF><tpAmb>2</tpAmb><mod>58</mod></ide><emit><CNPJ>" +
            Cnpj + "</CNPJ></emit></infMDFe></MDFe>";

        public static string CTe(string chave) =>
            "<CTe xmlns=\"http://www.portalfiscal.inf.br/cte\"><infCte versao=\"4.00\" Id=\"CTe" + chave + "\"><ide><cUF>35</cUF><tpAmb>2</tpAmb><mod>57</mod></ide><emit><CNPJ>" +
            Cnpj + "</CNPJ></emit></infCte></CTe>";

        /// <summary>
        /// Um ciclo de emissão da TelaInicial; devolve as mensagens que a janela mostraria
        /// </summary>
        public static System.Collections.Generic.List<string> Emitir(Views.TelaInicial tela)
        {
            tela.WorkerMessages = new System.Collections.Generic.List<string>();
            Assert.True(tela.EmitirDocumentosFiscais(Certificado()));
            return tela.WorkerMessages;
        }
    }
}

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
            Erp = new ServidorErp(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados", "erp.json"), Pasta, portaErp, "http://127.0.0.1:" + portaSefaz + "/sefaz/");
            Erp.Iniciar();
        }

        static int PortaLivre()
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
    }
}

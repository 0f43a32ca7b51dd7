/*
 * Drives TelaInicial through its private handlers with Ambiente.Chamar and reads its private
 * fields with Ambiente.Campo. Modal windows opened during a handler go to the callback given to
 * Ambiente.ComJanelas. The callback sees each window and returns true to keep answering or false
 * to stop. Login, certificate and startup state live in Properties.Settings.Default: tests set it
 * through Reiniciar or Logar before building the window and read it afterwards. Timer and cycle
 * tests pump the message loop until the background work ends.
 */
using SyveRel.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SyveRel.Tests
{
    /// <summary>
    /// Login, logout, escolha do certificado, início com o Windows e início da sincronização, pela
    /// TelaInicial contra os substitutos do ERP e da SEFAZ
    /// </summary>
    public class SincronizacaoTests
    {
        /// <summary>
        /// The status lines the window accumulates are read from its lblMensagens label.
        /// </summary>
        static string Mensagens(TelaInicial tela) => ((Label)Ambiente.Campo(tela, "lblMensagens")).Text;

        [Fact]
        public void LoginNaPartidaEscolheCertificadoEIniciaSincronizacao()
        {
            // Clearing the saved API URL with no login means iniciar must open TelaLogin, and the
            // URL is entered in the form.
            Ambiente.Reiniciar();
            Properties.Settings.Default.URLApiPersonalizada = string.Empty;
            using (var tela = new TelaInicial())
            {
                var janelas = new System.Collections.Generic.List<string>();
                // Login is filled and submitted, and any other window (the certificate selector)
                // is confirmed with OK.
                Ambiente.ComJanelas(() => Ambiente.Chamar(tela, "iniciar", null, EventArgs.Empty), janela =>
                {
                    janelas.Add(janela.Name);
                    if (janela is TelaLogin)
                    {
                        Ambiente.Controle(janela, "txtUsuario").Text = "teste";
                        Ambiente.Controle(janela, "txtSenha").Text = "senha123";
                        Ambiente.Controle(janela, "txtUrlApi").Text = Ambiente.UrlApi;
                        ((Button)Ambiente.Controle(janela, "btnEntrar")).PerformClick();
                    }
                    else
                        ((Button)Ambiente.Controle(janela, "btnOk")).PerformClick();
                    return true;
                });

                // Distinct gives the order of first appearance: login first, then the certificate
                // selector.
                Assert.Equal(new[] { "TelaLogin", "SeletorCertificado" }, janelas.Distinct());
                Assert.False(string.IsNullOrEmpty(Properties.Settings.Default.APIToken));
                Assert.Equal("teste", Properties.Settings.Default.APIUser);
                Assert.Contains(":" + Ambiente.Cnpj, Properties.Settings.Default.IdentificacaoCertificado);
                Assert.Contains("Login Efetuado", Mensagens(tela));
                Assert.Contains("Sincronização Iniciada", Mensagens(tela));
                // The certificate-chain messages of SefazForaDoArInstalaCadeiaDeCertificados must
                // not appear on a normal start.
                Assert.DoesNotContain("Cadeia", Mensagens(tela));
            }
        }
    

        [Fact]
        public void LoginPeloMenuComSenhaErradaMostraOErroEDepoisEntra()
        {
            Ambiente.Reiniciar();
            using (var tela = new TelaInicial())
            {
                var erros = new System.Collections.Generic.List<string>();
                // First a wrong password, then the right one. Once the queue is empty the callback
                // returns false and stops answering.
                var senhas = new Queue<string>(new[] { "errada", "senha123" });
                Ambiente.ComJanelas(() => Ambiente.Chamar(tela, "loginDALDARENToolStripMenuItem_Click", null, EventArgs.Empty), janela =>
                {
                    if (janela is TelaLogin)
                    {
                        // lblMensagem is read before refilling the form, so it shows the error
                        // from the previous attempt. On the first opening it is empty.
                        var erro = Ambiente.Controle(janela, "lblMensagem").Text;
                        if (erro != string.Empty)
                            erros.Add(erro);
                        if (senhas.Count == 0)
                            return false;
                        Ambiente.Controle(janela, "txtUsuario").Text = "teste";
                        Ambiente.Controle(janela, "txtSenha").Text = senhas.Dequeue();
                        ((Button)Ambiente.Controle(janela, "btnEntrar")).PerformClick();
                    }
                    else
                        ((Button)Ambiente.Controle(janela, "btnOk")).PerformClick();
                    return true;
                });

                // Exactly one error, from the single wrong attempt.
                Assert.Equal(new[] { "Falha no login: Usuário ou senha inválidos" }, erros);
                Assert.Equal("teste", Properties.Settings.Default.APIUser);
                // After login the same menu item changes its text to offer logout.
                Assert.Equal("Efetuar Logout", ((ToolStripMenuItem)Ambiente.Campo(tela, "loginDALDARENToolStripMenuItem")).Text);
                Assert.Contains("Sincronização Iniciada", Mensagens(tela));
            }
        }

        [Fact]
        public void LogoutPeloMenuLimpaLoginEnderecoECertificado()
        {
            Ambiente.Logar();
            // A certificate identification is saved so the test can check that logout clears it.
            Properties.Settings.Default.IdentificacaoCertificado = Ambiente.Certificado().Subject;
            using (var tela = new TelaInicial())
            {
                // On a logged-in window the same menu handler logs out, with no window to answer.
                Ambiente.Chamar(tela, "loginDALDARENToolStripMenuItem_Click", null, EventArgs.Empty);

                var s = Properties.Settings.Default;
                // Token, user, app, API URL and certificate identification all end up empty.
                Assert.Equal(new[] { "", "", "", "", "" }, new[] { s.APIToken, s.APIUser, s.APIApp, s.URLApiPersonalizada, s.IdentificacaoCertificado });
                Assert.Contains("Logout realizado", Mensagens(tela));
                Assert.Equal("Efetuar Login no ERP", ((ToolStripMenuItem)Ambiente.Campo(tela, "loginDALDARENToolStripMenuItem")).Text);
            }
        }

        /// <summary>
        /// O certificado escolhido no menu fica salvo e, na partida seguinte, é tomado sem o seletor;
        /// cancelar o seletor deixa o certificado vazio, que ValidaCertificado recusa
        /// </summary>
        [Fact]
        public void CertificadoEscolhidoNoMenuValeNaProximaPartida()
        {
            Ambiente.Logar();
            var janelas = new List<string>();
            using (var tela = new TelaInicial())
            {
                Ambiente.ComJanelas(() => Ambiente.Chamar(tela, "selecionarCertificadoToolStripMenuItem_Click", null, EventArgs.Empty), janela =>
                {
                    janelas.Add(janela.Name);
                    ((Button)Ambiente.Controle(janela, "btnOk")).PerformClick();
                    return true;
                });
                // The chosen certificate's Subject is saved in the settings.
                Assert.Equal(Ambiente.Certificado().Subject, Properties.Settings.Default.IdentificacaoCertificado);
            }
            using (var tela = new TelaInicial())
            {
                // Returning false leaves any window unanswered, and its name would still be
                // recorded in janelas.
                Ambiente.ComJanelas(() => Ambiente.Chamar(tela, "iniciar", null, EventArgs.Empty), janela => { janelas.Add(janela.Name); return false; });
                Assert.Contains("Sincronização Iniciada", Mensagens(tela));
            }
            // Only the first block's selector was recorded, so the second start used the saved
            // certificate without asking.
            Assert.Equal(new[] { "SeletorCertificado" }, janelas.Distinct());

            using (var tela = new TelaInicial())
            {
                var avisos = new List<string>();
                Ambiente.ComJanelas(() => Ambiente.Chamar(tela, "selecionarCertificadoToolStripMenuItem_Click", null, EventArgs.Empty), janela =>
                {
                    // The selector is cancelled. The warning that follows is recorded by its
                    // caption and closed by setting DialogResult.
                    if (janela.Name == "SeletorCertificado")
                        ((Button)Ambiente.Controle(janela, "btnCancelar")).PerformClick();
                    else
                    {
                        avisos.Add(janela.Text);
                        janela.DialogResult = DialogResult.OK;
                    }
                    return true;
                });
                Assert.Equal(new[] { "Certificado Inválido" }, avisos.Distinct());
                Assert.Contains("Nenhum certificado digital foi selecionado.", Mensagens(tela));
                // Cancelling keeps the saved identification unchanged.
                Assert.Equal(Ambiente.Certificado().Subject, Properties.Settings.Default.IdentificacaoCertificado);
            }
        }

        [Fact]
        public void IniciarComWindowsGravaERetiraAChaveRun()
        {
            Ambiente.Logar();
            using (var tela = new TelaInicial())
            {
                // Checked is set before calling the click handler, which acts on the current check
                // state.
                var item = (ToolStripMenuItem)Ambiente.Campo(tela, "iniciarComWindowsToolStripMenuItem");
                item.Checked = false;
                Ambiente.Chamar(tela, "iniciarComWindowsToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.Equal("0", Properties.Settings.Default.IniciarComWindows);
                // Unchecking writes "0" and removes the SyveRel value from the Run key.
                Assert.Null(ChaveRun().GetValue("SyveRel"));

                item.Checked = true;
                Ambiente.Chamar(tela, "iniciarComWindowsToolStripMenuItem_Click", null, EventArgs.Empty);
                Assert.Equal("1", Properties.Settings.Default.IniciarComWindows);
                // Checking writes "1" and stores a path to SyveRel.exe.
                Assert.Contains("SyveRel.exe", (string)ChaveRun().GetValue("SyveRel"));
            }
        }

        /// <summary>
        /// Com um ciclo em andamento (o ERP ainda não respondeu): escolher de novo o certificado não
        /// religa o temporizador, cancelar o seletor mantém o certificado em uso, e depois do logout
        /// o fim do ciclo deixa o temporizador parado
        /// </summary>
        [Fact]
        public void CicloEmAndamentoComCertificadoELogoutPeloMenu()
        {
            Ambiente.Logar();
            Properties.Settings.Default.IdentificacaoCertificado = Ambiente.Certificado().Subject;
            // Port 0 takes a free port. The listener never accepts, so a request sent to it stays
            // unanswered and the cycle stays in progress.
            var erpMudo = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            erpMudo.Start();
            using (var tela = new TelaInicial())
            {
                Ambiente.Chamar(tela, "iniciar", null, EventArgs.Empty);
                var sincronizador = (Timer)Ambiente.Campo(tela, "sincronizador");
                // The URL is switched only after iniciar, so only the sync cycle goes to the
                // listener that never answers.
                Properties.Settings.Default.URLApiPersonalizada = "http://127.0.0.1:" + ((System.Net.IPEndPoint)erpMudo.LocalEndpoint).Port + "/api/";
                Ambiente.Chamar(tela, "sincronizar", null, EventArgs.Empty);
                // Waits up to 10 seconds for a pending connection, which proves the cycle reached
                // the ERP.
                Assert.True(System.Threading.SpinWait.SpinUntil(erpMudo.Pending, 10000));
                // Restoring the URL keeps the later certificate and logout calls on the working
                // ERP.
                Properties.Settings.Default.URLApiPersonalizada = Ambiente.UrlApi;

                // The selector is chosen again with OK and then cancelled, both while the cycle is
                // still running.
                foreach (var botao in new[] { "btnOk", "btnCancelar" })
                    Ambiente.ComJanelas(() => Ambiente.Chamar(tela, "selecionarCertificadoToolStripMenuItem_Click", null, EventArgs.Empty), janela =>
                    {
                        if (janela.Name == "SeletorCertificado")
                            ((Button)Ambiente.Controle(janela, botao)).PerformClick();
                        else
                            janela.DialogResult = DialogResult.OK;
                        return true;
                    });
                // Choosing the certificate again did not restart the timer during the cycle.
                Assert.False(sincronizador.Enabled);
                // After the cancel, the certificate in use is still the test certificate.
                Assert.Equal(Ambiente.Certificado().Thumbprint, ((System.Security.Cryptography.X509Certificates.X509Certificate2)Ambiente.Campo(tela, "certificado")).Thumbprint);

                // Logout comes first. Stopping the listener then lets the pending request end, so
                // the cycle can finish.
                Ambiente.Chamar(tela, "loginDALDARENToolStripMenuItem_Click", null, EventArgs.Empty);
                erpMudo.Stop();
                var limite = DateTime.Now.AddSeconds(30);
                // DoEvents lets the window process messages while the cycle ends, for up to 30
                // seconds.
                while ((bool)Ambiente.Campo(tela, "cicloEmAndamento") && DateTime.Now < limite)
                    Application.DoEvents();

                Assert.False((bool)Ambiente.Campo(tela, "cicloEmAndamento"));
                // Because logout happened first, the end of the cycle must leave the timer off.
                Assert.False(sincronizador.Enabled);
            }
        }

        /// <summary>
        /// The per-user Run key that the startup option edits.
        /// </summary>
        static RegistryKey ChaveRun() => Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");

        /// <summary>
        /// Sem resposta do serviço de status da SEFAZ, a partida instala a cadeia de certificados de
        /// CadeiasCertificado.zip (o install.bat de src/CadeiasCertificado, pelo substituto do
        /// cmd.exe); sem o zip na pasta de trabalho, diz que não foi possível
        /// </summary>
        [Fact]
        public void SefazForaDoArInstalaCadeiaDeCertificados()
        {
            Ambiente.Logar();
            Properties.Settings.Default.IdentificacaoCertificado = Ambiente.Certificado().Subject;
            var porta = Ambiente.PortaLivre();
            // A separate ServidorErp with its own folder and free ports. Login and start run
            // against it for this test only.
            var erpSemSefaz = new Stubs.ServidorErp(Path.Combine(Ambiente.Pasta, "sem-sefaz"), porta, Ambiente.PortaLivre());
            erpSemSefaz.Iniciar();
            // Four levels up from the test binaries, the folder holding src and stubs.
            var raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            var pastaAnterior = Environment.CurrentDirectory;
            var pathAnterior = Environment.GetEnvironmentVariable("PATH");
            // The working folder starts empty, so the first start finds no CadeiasCertificado.zip.
            // The stubs\windows folder is put first on PATH so commands resolve there. Both are
            // restored in finally.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Ambiente.Pasta, "trabalho")).FullName;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(raiz, "stubs", "windows") + Path.PathSeparator + pathAnterior);
            try
            {
                Properties.Settings.Default.URLApiPersonalizada = "http://127.0.0.1:" + porta + "/api/";
                // The token must come from this server, because the URL now points to it.
                Properties.Settings.Default.APIToken = API.APIComunication.GetInstance().EfetuaLogin("teste", "senha123").Token;
                // Each start uses a fresh window, runs iniciar and returns its messages.
                string Partida()
                {
                    using (var tela = new TelaInicial())
                    {
                        Ambiente.Chamar(tela, "iniciar", null, EventArgs.Empty);
                        return Mensagens(tela);
                    }
                }
                // Without the zip the installation fails, but synchronization still starts.
                Assert.Contains("Instalando Cadeia de Certificados da Sefaz" + Environment.NewLine + "Não Foi Possível Instalar a Cadeia de Certificados da Sefaz"
                    + Environment.NewLine + "Sincronização Iniciada", Partida());

                // Builds CadeiasCertificado.zip in the working folder from install.bat and the
                // expired certificate under another name.
                var cadeia = Directory.CreateDirectory(Path.Combine(Ambiente.Pasta, "cadeia")).FullName;
                File.Copy(Path.Combine(raiz, "src", "CadeiasCertificado", "install.bat"), Path.Combine(cadeia, "install.bat"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados", "vencido.cer"), Path.Combine(cadeia, "ac-teste.cer"));
                System.IO.Compression.ZipFile.CreateFromDirectory(cadeia, "CadeiasCertificado.zip");
                Assert.Contains("Instalando Cadeia de Certificados da Sefaz" + Environment.NewLine + "Cadeia de Certificados da Sefaz Instalada com Sucesso", Partida());

                var raizes = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root,
                    System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                raizes.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                // The certificate from the zip must end up in the LocalMachine Root store.
                Assert.Contains(raizes.Certificates.OfType<System.Security.Cryptography.X509Certificates.X509Certificate2>(), c => c.Subject.Contains("EMPRESA VENCIDA LTDA"));
                // The folder extracted for the installation is removed afterwards.
                Assert.False(Directory.Exists("CadeiasCertificado"));
            }
            finally
            {
                // Working folder, PATH and the extra server are restored even when an assertion
                // fails.
                Environment.CurrentDirectory = pastaAnterior;
                Environment.SetEnvironmentVariable("PATH", pathAnterior);
                erpSemSefaz.Parar();
            }
        }

        /// <summary>
        /// Um ciclo do temporizador com a fila do ERP vazia: nenhuma mensagem de erro, e o
        /// temporizador volta a correr
        /// </summary>
        [Fact]
        public void CicloComFilaVaziaNaoMostraErro()
        {
            Ambiente.Logar();
            Properties.Settings.Default.IdentificacaoCertificado = Ambiente.Certificado().Subject;
            using (var tela = new TelaInicial())
            {
                // iniciar must run before the timer field is read and the cycle is triggered by
                // hand.
                Ambiente.Chamar(tela, "iniciar", null, EventArgs.Empty);
                var sincronizador = (Timer)Ambiente.Campo(tela, "sincronizador");
                Ambiente.Chamar(tela, "sincronizar", null, EventArgs.Empty);
                // The timer is stopped while the cycle runs.
                Assert.False(sincronizador.Enabled);
                var limite = DateTime.Now.AddSeconds(30);
                // Pumps messages until the cycle switches the timer back on, for up to 30 seconds.
                while (!sincronizador.Enabled && DateTime.Now < limite)
                    Application.DoEvents();

                Assert.True(sincronizador.Enabled);
                // An empty queue leaves no worker message and no error text in the label.
                Assert.Empty(tela.WorkerMessages);
                Assert.DoesNotContain("Erro", Mensagens(tela));
            }
        }
    }
}

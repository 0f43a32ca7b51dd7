/*
 * Runs a tray window that, once there is an ERP session and a valid signing certificate,
 * repeatedly pulls pending work for that certificate's CNPJ and sends it to the fiscal web
 * services through WebServerComunication. Load starts a one-shot timer whose handler logs in if no
 * token is saved, picks and validates a certificate, and calls StartSincronizacao, which queries
 * service status for each configuration and then starts a ten-second timer. Each tick stops that
 * timer and runs emissions, events, inutilizações and consultations, in that order, on a
 * BackgroundWorker, collecting text in WorkerMessages. The completion handler writes those lines
 * to the on-screen log and restarts the timer. The login/logout and certificate menu handlers stop
 * or restart this loop through the certificado field and the two flags, and the settings keep the
 * token, user and certificate subject between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SyveRel.Models.NotaFiscalEletronica;
using SyveRel.Models.NotaFiscalEletronica.Emissao;
using SyveRel.Utils;
using SyveRel.Business;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace SyveRel.Views
{
    public partial class TelaInicial : Form
    {
        /// <summary>
        /// One-shot startup timer: Load starts it and iniciar stops it on its first tick, so login
        /// and certificate selection run once, after Load has returned. It is a Windows Forms
        /// timer, so its tick runs on the UI thread.
        /// </summary>
        Timer iniciador;
        /// <summary>
        /// Cycle timer. It is stopped at the start of each tick and restarted only by a cycle's
        /// completion handler or by StartSincronizacao when no cycle is running, so two cycles
        /// never overlap.
        /// </summary>
        Timer sincronizador;
        /// <summary>
        /// Certificate used for signing and for deriving the company CNPJ. It is null until one is
        /// chosen, and it is set back to null on logout and before a new login. A running cycle
        /// copies it to a local at its start, so changing this field does not affect that cycle.
        /// </summary>
        X509Certificate2 certificado;
        // A sincronização está ligada (de StartSincronizacao até StopSincronizacao); durante um
        // ciclo o temporizador fica parado, e é o fim do ciclo que o religa se ela seguir ligada.
        bool sincronizacaoAtiva;
        /// <summary>
        /// True from a timer tick until its BackgroundWorker completes. It is set and cleared only
        /// on the UI thread, and StartSincronizacao reads it so it does not start the timer under a
        /// running cycle.
        /// </summary>
        bool cicloEmAndamento;
        /// <summary>
        /// Per-cycle message buffer. It is replaced by a new list at each tick, filled from the
        /// worker thread by the emission, event, inutilização and consultation methods, and written
        /// out by the completion handler on the UI thread, because the log label may only be
        /// touched there.
        /// </summary>
        public List<string> WorkerMessages;
        public TelaInicial()
        {
            InitializeComponent();
            // Both timers are created stopped. The 1-second one defers startup work until after
            // Load, and the 10-second one is the gap between sync cycles.
            iniciador = new Timer();
            iniciador.Interval = 1000;
            iniciador.Tick += iniciar;
            sincronizador = new Timer();
            sincronizador.Interval = 10000;
            sincronizador.Tick += sincronizar;
        }

        /// <summary>
        /// Runs before the window is first shown. It only fills the title and status bar and arms
        /// the startup timer, leaving every dialog to iniciar.
        /// </summary>
        private void TelaInicial_Load(object sender, EventArgs e)
        {
            // Appends the four-part assembly version to the title. If Version were null, the
            // null-conditional yields null and the title just ends in " - ".
            this.Text = this.Text + " - " + Assembly.GetExecutingAssembly().GetName().Version?.ToString();

            // Shows the saved user name, which is empty after a logout.
            this.lblUserName.Text = Properties.Settings.Default.APIUser;

            iniciador.Start();
        }

        /// <summary>
        /// Returns the chosen certificate, or an empty X509Certificate2 when the picker is
        /// cancelled, no saved name matches, or the store throws. It never returns null, so callers
        /// pass the result to ValidaCertificado instead of null-checking it. With an empty name it
        /// shows the Windows picker; otherwise it looks the name up without any dialog.
        /// </summary>
        X509Certificate2 SelecionaCertificado(string nome = "")
        {
            X509Certificate2 certificadoSelecionado = new X509Certificate2();
            try
            {
                // Opens the current user's personal store. With OpenExistingOnly, Open fails (and
                // the catch returns the empty certificate) instead of creating the store when it
                // is absent.
                X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection storecollection = store.Certificates;
                // Keeps only certificates whose validity period includes the current local time.
                // Passing false means they are not chain-verified here.
                X509Certificate2Collection storecollectionvalid = storecollection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                X509Certificate2Collection storecollectionfinal = new X509Certificate2Collection();
                // Only certificates from which GetCnpjCertificado extracts a 14-character value
                // are offered in the picker. One that makes it throw is dropped silently instead
                // of aborting the whole list.
                foreach (X509Certificate2 x509 in storecollectionvalid)
                {
                    try
                    {
                        var cnpj = Utils.Utils.GetCnpjCertificado(x509);
                        if (cnpj.Length == 14)
                            storecollectionfinal.Add(x509);
                    }
                    catch (Exception)
                    {
                    }
                }
                // The named lookup below searches this set, which is built from the whole store by
                // DigitalSignature key usage. It therefore skips the date and CNPJ filters used
                // for the picker.
                var cer = storecollection.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false);

                if (string.IsNullOrEmpty(nome))
                {
                    // SingleSelection lets the user pick at most one certificate. Cancelling or
                    // closing the dialog yields an empty collection, which the next check turns
                    // into the empty result.
                    X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(
                            storecollectionfinal,
                            "Certificado(s) Digital(is) disponível(is)",
                            "Selecione o Certificado Digital para uso no aplicativo",
                            X509SelectionFlag.SingleSelection);

                    if (scollection.Count == 0)
                    {
                        certificadoSelecionado.Reset();
                        // Console.WriteLine writes to the process console, not to the on-screen
                        // log that ConsoleWriteLine fills.
                        Console.WriteLine("Nenhum certificado escolhido", "Atenção");
                    }
                    else
                    {
                        certificadoSelecionado = scollection[0];
                    }
                }
                else
                {
                    // The name is matched as a subject distinguished name, which is what iniciar
                    // and the certificate menu save from Subject. If several certificates share
                    // it, the first match wins.
                    X509Certificate2Collection cert = cer.Find(X509FindType.FindBySubjectDistinguishedName, nome, false);
                    if (cert.Count == 0)
                    {
                        Console.WriteLine("Nenhum certificado válido foi encontrado com o nome informado: " + nome, "Atenção");
                        certificadoSelecionado.Reset();
                    }
                    else
                    {
                        certificadoSelecionado = cert[0];
                    }
                }
                store.Close();
                return certificadoSelecionado;
            }
            catch (Exception err)
            {
                // Any failure, such as the store not opening, is reported only on the process
                // console and yields the empty certificate.
                Console.WriteLine(err.Message);
                return certificadoSelecionado;
            }
        }

        /// <summary>
        /// Startup sequence, run once from the first startup tick: make sure there is an ERP
        /// session, pick and validate a certificate, apply the launch-at-startup preference and
        /// start syncing.
        /// </summary>
        void iniciar(object sender, EventArgs e)
        {
            // Stopped before anything else. The modal dialogs below pump messages, and without
            // this a second tick could re-enter this handler.
            iniciador.Stop();

            // A saved token counts as an existing session, so no login dialog is shown.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.APIToken))
            {
                this.loginDALDARENToolStripMenuItem.Text = "Efetuar Logout";
                this.lblUserName.Text = Properties.Settings.Default.APIUser;
            }
            else
            {
                // If login is refused or cancelled, the certificate menu is hidden and the method
                // returns. Sync stays off until the user logs in from the menu.
                if (!EfetuarLoginDaldaren())
                {
                    this.selecionarCertificadoToolStripMenuItem.Visible = false;
                    return;
                }

                this.loginDALDARENToolStripMenuItem.Text = "Efetuar Logout";
                this.lblUserName.Text = Properties.Settings.Default.APIUser;

            }

            // Reached only with a session, either saved or just made. From here, sync starts only
            // if the certificate validates.
            ConsoleWriteLine("Login Efetuado");
            if (!string.IsNullOrEmpty(Properties.Settings.Default.IdentificacaoCertificado))
                certificado = this.SelecionaCertificado(Properties.Settings.Default.IdentificacaoCertificado);
            // The field is null here only when no subject was saved. A saved subject that no
            // longer matches makes SelecionaCertificado return an empty certificate, which skips
            // the picker and goes straight to validation.
            if (this.certificado == null)
                certificado = this.SelecionaCertificado("");
            string msgCertificadoValido = string.Empty;
            // The message is filled in both cases and logged either way. On failure it is also
            // shown in an error box and sync is not started.
            var certificadoValidado = Utils.Utils.ValidaCertificado(this.certificado, out msgCertificadoValido);
            if (certificadoValidado)
            {
                // Saving the subject lets the next start find this certificate by name without the
                // picker.
                Properties.Settings.Default.IdentificacaoCertificado = this.certificado.Subject;
                Properties.Settings.Default.Save();
                // An empty preference means it was never set, so launching at Windows startup is
                // turned on, matching the menu item's designer default of checked. The value stays
                // empty until the user clicks the item.
                if (string.IsNullOrEmpty(Properties.Settings.Default.IniciarComWindows))
                {
                    Utils.Utils.SetLaunchAtStartup(true);
                }
                else
                {
                    // Any value other than "1" counts as off, both for the check mark and for the
                    // startup registration.
                    iniciarComWindowsToolStripMenuItem.Checked = Properties.Settings.Default.IniciarComWindows == "1";
                    Utils.Utils.SetLaunchAtStartup(Properties.Settings.Default.IniciarComWindows == "1");
                }

                ConsoleWriteLine(msgCertificadoValido);
                this.StartSincronizacao();
            }
            else
            {
                ConsoleWriteLine(msgCertificadoValido);
                MessageBox.Show(msgCertificadoValido, "Certificado Inválido", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Toggles the session: with a saved token it logs out, otherwise it logs in and asks for a
        /// certificate. Sync is stopped first in both branches.
        /// </summary>
        private void loginDALDARENToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(Properties.Settings.Default.APIToken))
            {
                // Stopping first means no new cycle starts after this. A cycle already running
                // keeps its own copy of the certificate and finishes, and its completion handler
                // then leaves the timer off.
                this.StopSincronizacao();
                certificado = null;
                // Clears the token, app, user, custom API URL and saved certificate subject, so
                // the next start shows the login dialog and the certificate picker again.
                Properties.Settings.Default.APIToken = string.Empty;
                Properties.Settings.Default.APIApp = string.Empty;
                Properties.Settings.Default.APIUser = string.Empty;
                Properties.Settings.Default.URLApiPersonalizada = string.Empty;
                Properties.Settings.Default.IdentificacaoCertificado = string.Empty;
                Properties.Settings.Default.Save();
                ConsoleWriteLine("Logout realizado");

                loginDALDARENToolStripMenuItem.Text = "Efetuar Login no ERP";
                this.lblUserName.Text = Properties.Settings.Default.APIUser;
                this.selecionarCertificadoToolStripMenuItem.Visible = false;

            }
            else
            {
                this.StopSincronizacao();
                certificado = null;
                // After a successful login the saved subject is not consulted: the picker is
                // always shown, and a valid pick is not written back to settings here.
                var result = this.EfetuarLoginDaldaren();
                if (result)
                {
                    ConsoleWriteLine("Login Efetuado");

                    loginDALDARENToolStripMenuItem.Text = "Efetuar Logout";
                    this.lblUserName.Text = Properties.Settings.Default.APIUser;
                    // Re-shows the certificate menu that logout or a failed startup login hid.
                    this.selecionarCertificadoToolStripMenuItem.Visible = true;

                    certificado = this.SelecionaCertificado("");
                    string msgCertificadoValido = string.Empty;
                    var certificadoValidado = Utils.Utils.ValidaCertificado(this.certificado, out msgCertificadoValido);

                    if (certificadoValidado)
                    {
                        ConsoleWriteLine(msgCertificadoValido);
                        StartSincronizacao();
                    }
                    else
                    {
                        ConsoleWriteLine(msgCertificadoValido);
                        MessageBox.Show(msgCertificadoValido, "Certificado Inválido", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the login dialog modally over this window and reports whether it closed with OK.
        /// Any other result, including closing it, shows a notice and returns false. The using
        /// block disposes the dialog either way.
        /// </summary>
        private bool EfetuarLoginDaldaren()
        {
            using (TelaLogin tl = new TelaLogin())
            {
                var result = tl.ShowDialog(this);
                if (result == DialogResult.OK)
                    return true;
                else
                {
                    MessageBox.Show("É necessário efetuar login no ERP para habilitar a sincronização.");
                    return false;
                }
            }
        }

        private void selecionarCertificadoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // O certificado em uso só é trocado pelo escolhido quando este é válido; cancelar o
            // seletor deixa a sincronização seguir com o anterior.
            var certificadoEscolhido = this.SelecionaCertificado("");
            string msgCertificadoValido = string.Empty;
            var certificadoValidado = Utils.Utils.ValidaCertificado(certificadoEscolhido, out msgCertificadoValido);

            // On success the subject is saved, so the next start picks this certificate by name,
            // and StartSincronizacao runs its status check for the new CNPJ. If sync is already
            // on, the timer is left as it is and the next cycle reads the new certificate.
            if (certificadoValidado)
            {
                certificado = certificadoEscolhido;
                Properties.Settings.Default.IdentificacaoCertificado = this.certificado.Subject;
                Properties.Settings.Default.Save();
                ConsoleWriteLine(msgCertificadoValido);
                StartSincronizacao();
            }
            else
            {
                ConsoleWriteLine(msgCertificadoValido);
                MessageBox.Show(msgCertificadoValido, "Certificado Inválido", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prepares and arms the sync loop for the current certificate. It looks up the company
        /// configuration by the certificate's CNPJ, sends a service status query for each NF-e and
        /// NFC-e configuration, and only then starts the timer.
        /// </summary>
        private void StartSincronizacao()
        {
            // GetCnpjCertificado and GetConfiguracao run outside the try. An exception from either
            // reaches the menu or timer handler that called this method, and the timer is not
            // started.
            var certificado = this.certificado;
            string CNPJEmpresaSelecionada = Utils.Utils.GetCnpjCertificado(certificado);

            // A null configuration fails at the first member access inside the try and is handled
            // by the catch below, like a failed status query.
            BlConfiguracao blConf = new BlConfiguracao();
            var empresa = blConf.GetConfiguracao(CNPJEmpresaSelecionada);

            try
            {
                // The configuration may carry a single ConfiguracaoNFe instead of the list. A null
                // list is rebuilt from that single item, or left empty when both are null, so the
                // loops below run zero or more times without null checks.
                if (empresa.ConfiguracoesNFe == null)
                {
                    empresa.ConfiguracoesNFe = new List<ConfiguracaoNFE>();
                    if (empresa.ConfiguracaoNFe != null)
                        empresa.ConfiguracoesNFe.Add(empresa.ConfiguracaoNFe);
                }

                if (empresa.ConfiguracoesNFCe == null)
                {
                    empresa.ConfiguracoesNFCe = new List<ConfiguracaoNFE>();
                    if (empresa.ConfiguracaoNFCe != null)
                        empresa.ConfiguracoesNFCe.Add(empresa.ConfiguracaoNFCe);
                }
                // The status results are not kept. What matters here is only whether any call
                // throws.
                foreach (var confNfeByEmpresa in empresa.ConfiguracoesNFe)
                {
                    var wsComFuncoesServico = new WebServerComunication(certificado, confNfeByEmpresa);
                    wsComFuncoesServico.ConsultaStatusServico();
                }
                foreach (var confNfceByEmpresa in empresa.ConfiguracoesNFCe)
                {
                    var wsComFuncoesServico = new WebServerComunication(certificado, confNfceByEmpresa);
                    wsComFuncoesServico.ConsultaStatusServico();
                }
            }
            catch (Exception)
            {
                // Whatever the exception, the only response is one install attempt, and the code
                // below still starts the timer whatever that attempt returns.
                ConsoleWriteLine("Instalando Cadeia de Certificados da Sefaz");
                //necessidade de instalar cadeia de certificados
                bool instalacao = blConf.InstalaCertificados();
                if (instalacao)
                    ConsoleWriteLine("Cadeia de Certificados da Sefaz Instalada com Sucesso");
                else
                    ConsoleWriteLine("Não Foi Possível Instalar a Cadeia de Certificados da Sefaz");
            }

            // The timer starts only while logged in; the active flag keeps a second start from
            // doubling work when the certificate is chosen again, and a cycle in progress restarts
            // the timer itself when it ends, so a start in the middle of one does not overlap it.
            if (!sincronizacaoAtiva && !string.IsNullOrEmpty(Properties.Settings.Default.APIToken))
            {
                sincronizacaoAtiva = true;
                if (!cicloEmAndamento)
                    sincronizador.Start();
            }
            // Logged on every call, including when the timer was already running or no token is
            // saved.
            ConsoleWriteLine("Sincronização Iniciada");
        }

        /// <summary>
        /// Turns the loop off. A cycle already on the worker finishes, and its completion handler
        /// sees the flag false and does not restart the timer. Calling this while sync is off does
        /// nothing and logs nothing.
        /// </summary>
        private void StopSincronizacao()
        {
            if (sincronizacaoAtiva)
            {
                ConsoleWriteLine("Sincronização de NF-es pausada.");
                sincronizacaoAtiva = false;
                sincronizador.Stop();
            }
        }

        /// <summary>
        /// Timer tick, on the UI thread. It marks a cycle as running and hands the four sync steps
        /// to a BackgroundWorker, so the window stays responsive while the web service calls run.
        /// </summary>
        private void sincronizar(object sender, EventArgs e)
        {
            // Refresh repaints now, so the "...Sincronizando" label appears before this handler
            // returns and the work begins.
            this.lblSincing.Visible = true;
            this.Refresh();
            sincronizador.Stop();
            cicloEmAndamento = true;
            var worker = new System.ComponentModel.BackgroundWorker();
            // A fresh list per cycle, created before the worker starts, so each completion prints
            // only that cycle's lines.
            WorkerMessages = new List<string>();
            worker.DoWork += (s, args) =>
            {
                try
                {
                    // Copied once so all four steps use the same certificate, even if a menu
                    // handler replaces or clears the field mid-cycle.
                    var certificado = this.certificado;
                    // Events, inutilizações and consultations run only when the emissions step
                    // returns true, which it does unless fetching pending emissions returned null.
                    // The other three steps' results are ignored.
                    bool validDoc = this.EmitirDocumentosFiscais(certificado);
                    if (validDoc)
                    {
                        this.EmitirEventos(certificado);
                        this.EmitirInutilizacoes(certificado);
                        this.ConsultarDocumentosFiscais(certificado);
                    }
                }
                catch (Exception err)
                {
                    this.WorkerMessages.Add("Erro: " + err.Message);
                }
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                // The worker is created on the UI thread, so this handler runs there, which is
                // what allows ConsoleWriteLine to touch the label.
                lblSincing.Visible = false;

                foreach (string msg in this.WorkerMessages)
                {
                    ConsoleWriteLine(msg);
                }
                // Restarting here, after the messages are printed, is what makes the interval
                // count from the end of one cycle rather than from its start. An exception
                // escaping DoWork is caught inside it, so this handler always runs, and the timer
                // resumes unless the sync was stopped (logout) while the cycle ran.
                cicloEmAndamento = false;
                if (sincronizacaoAtiva)
                    sincronizador.Start();
            };

            // Returns at once. DoWork runs on a thread-pool thread, and RunWorkerCompleted comes
            // back to the UI thread when it ends.
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Fetches every pending emission for the certificate's CNPJ and, per document type, sends
        /// each one to the web service and reports the result back to the ERP, adding one line per
        /// document to WorkerMessages. It returns false only if the pending list could not be
        /// fetched. Per-document failures are logged and do not stop the rest.
        /// </summary>
        public bool EmitirDocumentosFiscais(X509Certificate2 certificadoEmissao)
        {
            var CNPJEmpresaSelecionada = Utils.Utils.GetCnpjCertificado(certificadoEmissao);

            BlEmissao blNFe = new BlEmissao();

            string msgRetorno = string.Empty;
            var emissoes = blNFe.GetEmissoesPendentes(CNPJEmpresaSelecionada, out msgRetorno);
            if (emissoes == null)
            {
                WorkerMessages.Add("Erro ao buscar NF-es/MDF-es no ERP: " + msgRetorno);
                return false;
            }
            // A response with only the single configuration becomes a one-item list stamped with
            // the certificate's CNPJ, so the CNPJEmissor filter below matches it. Example: a lone
            // NF-e configuration gets the certificate's CNPJ, and only emissions with that same
            // CNPJEmissor are sent with it; emissions for any other CNPJ are skipped in this
            // cycle.
            if (emissoes.ConfiguracoesNFe == null)
            {
                emissoes.ConfiguracoesNFe = new List<ConfiguracaoNFE>();
                if (emissoes.ConfiguracaoNFe != null)
                {
                    emissoes.ConfiguracaoNFe.CNPJEmissor = CNPJEmpresaSelecionada;
                    emissoes.ConfiguracoesNFe.Add(emissoes.ConfiguracaoNFe);
                }
            }
            if (emissoes.ConfiguracoesNFCe == null)
            {
                emissoes.ConfiguracoesNFCe = new List<ConfiguracaoNFE>();
                if (emissoes.ConfiguracaoNFCe != null)
                {
                    emissoes.ConfiguracaoNFCe.CNPJEmissor = CNPJEmpresaSelecionada;
                    emissoes.ConfiguracoesNFCe.Add(emissoes.ConfiguracaoNFCe);
                }
            }
            if (emissoes.ConfiguracoesMDFe == null)
            {
                emissoes.ConfiguracoesMDFe = new List<ConfiguracaoNFE>();
                if (emissoes.ConfiguracaoMDFe != null)
                {
                    emissoes.ConfiguracaoMDFe.CNPJEmissor = CNPJEmpresaSelecionada;
                    emissoes.ConfiguracoesMDFe.Add(emissoes.ConfiguracaoMDFe);
                }
            }
            if (emissoes.ConfiguracoesCTe == null)
            {
                emissoes.ConfiguracoesCTe = new List<ConfiguracaoNFE>();
                if (emissoes.ConfiguracaoCTe != null)
                {
                    emissoes.ConfiguracaoCTe.CNPJEmissor = CNPJEmpresaSelecionada;
                    emissoes.ConfiguracoesCTe.Add(emissoes.ConfiguracaoCTe);
                }
            }
            // NFC-e goes first, then NF-e, MDF-e and CT-e. NFC-e and NF-e share the Emissoes list
            // and are told apart by EhNFCe, while MDF-e and CT-e come from their own lists. Each
            // configuration gets one WebServerComunication, reused for all its documents.
            foreach (var configNFCe in emissoes.ConfiguracoesNFCe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configNFCe);

                foreach (var emissao in emissoes.Emissoes.Where(q => q.EhNFCe && q.CNPJEmissor == configNFCe.CNPJEmissor))
                {
                    var retornoEmissao = blNFe.EmitirNFe(wsCom, certificadoEmissao, configNFCe, emissao, ModeloDocumentoFiscal.NFCE);
                    // The ERP is told the outcome right after each send. If reporting one document
                    // fails, that document is logged by ID and the loop goes on to the next.
                    var sucesso = blNFe.EnviaRetornoEmissao(emissao, retornoEmissao);
                    
                    if (sucesso)
                        WorkerMessages.Add(blNFe.GetResultadoEmissaoFromXmlLote(retornoEmissao, emissao.NumeroLote));
                    else
                        WorkerMessages.Add("Erro ao enviar NFC-e para o ERP: " + emissao.NFeID);
                }
            }
            foreach (var configNFe in emissoes.ConfiguracoesNFe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configNFe);

                foreach (var emissao in emissoes.Emissoes.Where(q => !q.EhNFCe && q.CNPJEmissor == configNFe.CNPJEmissor))
                {
                    var retornoEmissao = blNFe.EmitirNFe(wsCom, certificadoEmissao, configNFe, emissao, ModeloDocumentoFiscal.NFE);
                    var sucesso = blNFe.EnviaRetornoEmissao(emissao, retornoEmissao);
                    if (sucesso)
                        WorkerMessages.Add(blNFe.GetResultadoEmissaoFromXmlLote(retornoEmissao, emissao.NumeroLote));
                    else
                        WorkerMessages.Add("Erro ao enviar NF-e para o ERP: " + emissao.NFeID);
                }
            }
            foreach (var configMDFe in emissoes.ConfiguracoesMDFe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configMDFe);

                foreach (var emissao in emissoes.EmissoesMDFe.Where(q => q.CNPJEmissor == configMDFe.CNPJEmissor))
                {
                    var retornoEmissao = blNFe.EmitirMDFe(wsCom, certificadoEmissao, configMDFe, emissao);
                    var sucesso = blNFe.EnviaRetornoEmissao(emissao, retornoEmissao);
                    if (sucesso)
                        WorkerMessages.Add(blNFe.GetResultadoEmissaoFromXmlLoteMDFe(retornoEmissao, emissao.NumeroLote));
                    else
                        WorkerMessages.Add("Erro ao enviar MDF-e para o ERP: " + emissao.NFeID);
                }
            }
            foreach (var configCTe in emissoes.ConfiguracoesCTe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configCTe);

                foreach (var emissao in emissoes.EmissoesCTe.Where(q => q.CNPJEmissor == configCTe.CNPJEmissor))
                {
                    // The CT-e path marks the emission as not NFC-e and tags the return as CTe
                    // before reporting, so EnviaRetornoEmissao receives the type on both objects.
                    var retornoEmissao = blNFe.EmitirCte(wsCom, certificadoEmissao, configCTe, emissao, ModeloDocumentoFiscal.CTE);
                    emissao.EhNFCe = false;
                    retornoEmissao.tipoEmissao = TipoEmissao.CTe;
                    var sucesso = blNFe.EnviaRetornoEmissao(emissao, retornoEmissao);
                    if (sucesso)
                        WorkerMessages.Add(blNFe.GetResultadoEmissaoFromXmlCTe(retornoEmissao));
                    else
                        WorkerMessages.Add("Erro ao enviar CT-e para o ERP: " + emissao.NFeID);
                }
            }

            // Reached whenever the fetch succeeded, even if every send or report failed.
            return true;
        }

        /// <summary>
        /// Same shape as EmitirDocumentosFiscais, applied to pending events: normalize the four
        /// configuration lists, then for each configuration send the matching events and report
        /// each result to the ERP. It returns false only when the fetch returns null, and
        /// sincronizar ignores the value.
        /// </summary>
        private bool EmitirEventos(X509Certificate2 certificadoEmissao)
        {
            var CNPJEmpresaSelecionada = Utils.Utils.GetCnpjCertificado(certificadoEmissao);

            BlEvento blEvento = new BlEvento();

            var eventos = blEvento.GetEventosPendentes(CNPJEmpresaSelecionada);
            if (eventos == null)
            {
                WorkerMessages.Add("Erro ao buscar Eventos no ERP");
                return false;
            }
            // Same single-to-list normalization as the emissions step, stamping the certificate's
            // CNPJ so the per-configuration filter matches.
            if (eventos.ConfiguracoesNFe == null)
            {
                eventos.ConfiguracoesNFe = new List<ConfiguracaoNFE>();
                if (eventos.ConfiguracaoNFe != null)
                {
                    eventos.ConfiguracaoNFe.CNPJEmissor = CNPJEmpresaSelecionada;
                    eventos.ConfiguracoesNFe.Add(eventos.ConfiguracaoNFe);
                }
            }
            if (eventos.ConfiguracoesNFCe == null)
            {
                eventos.ConfiguracoesNFCe = new List<ConfiguracaoNFE>();
                if (eventos.ConfiguracaoNFCe != null)
                {
                    eventos.ConfiguracaoNFCe.CNPJEmissor = CNPJEmpresaSelecionada;
                    eventos.ConfiguracoesNFCe.Add(eventos.ConfiguracaoNFCe);
                }
            }
            if (eventos.ConfiguracoesMDFe == null)
            {
                eventos.ConfiguracoesMDFe = new List<ConfiguracaoNFE>();
                if (eventos.ConfiguracaoMDFe != null)
                {
                    eventos.ConfiguracaoMDFe.CNPJEmissor = CNPJEmpresaSelecionada;
                    eventos.ConfiguracoesMDFe.Add(eventos.ConfiguracaoMDFe);
                }
            }
            if (eventos.ConfiguracoesCTe == null)
            {
                eventos.ConfiguracoesCTe = new List<ConfiguracaoNFE>();
                if (eventos.ConfiguracaoCTe != null)
                {
                    eventos.ConfiguracaoCTe.CNPJEmissor = CNPJEmpresaSelecionada;
                    eventos.ConfiguracoesCTe.Add(eventos.ConfiguracaoCTe);
                }
            }
            // NFC-e and NF-e events both go through EmitirEvento. MDF-e and CT-e use their own
            // methods and flag the return with ehMDFe or ehCTe before the report call.
            foreach (var configNFCe in eventos.ConfiguracoesNFCe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configNFCe);
                                
                foreach (var evento in eventos.Eventos.Where(q => q.EhNFCe && q.CNPJEmissor == configNFCe.CNPJEmissor))
                {
                    var retornoEvento = blEvento.EmitirEvento(wsCom, certificadoEmissao, evento);
                    var sucesso = blEvento.EnviaRetornoEvento(evento, retornoEvento);
                    if (sucesso)
                        WorkerMessages.Add("Evento " + evento.TipoEvento + " NFCe: " + evento.NFeID + " processado com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar " + evento.TipoEvento + " NFCe para o ERP: " + evento.NFeID);
                }
            }
            foreach (var configNFe in eventos.ConfiguracoesNFe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configNFe);

                foreach (var evento in eventos.Eventos.Where(q => !q.EhNFCe && q.CNPJEmissor == configNFe.CNPJEmissor))
                {
                    var retornoEvento = blEvento.EmitirEvento(wsCom, certificadoEmissao, evento);
                    var sucesso = blEvento.EnviaRetornoEvento(evento, retornoEvento);
                    if (sucesso)
                        WorkerMessages.Add("Evento " + evento.TipoEvento + " NFe: " + evento.NFeID + " processado com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar " + evento.TipoEvento + " NFe para o ERP: " + evento.NFeID);
                }
            }
            foreach (var configMDFe in eventos.ConfiguracoesMDFe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configMDFe);

                foreach (var evento in eventos.EventosMDFe.Where(q => q.CNPJEmissor == configMDFe.CNPJEmissor))
                {
                    var retornoEvento = blEvento.EmitirEventoMDFe(wsCom, certificadoEmissao, evento);
                    retornoEvento.ehMDFe = true;
                    var sucesso = blEvento.EnviaRetornoEvento(evento, retornoEvento);
                    if (sucesso)
                        WorkerMessages.Add("Evento " + evento.TipoEvento + " MDFe: " + evento.NFeID + " processado com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar " + evento.TipoEvento + " MDFe para o ERP: " + evento.NFeID);
                }
            }
            foreach (var configCTe in eventos.ConfiguracoesCTe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configCTe);

                foreach (var evento in eventos.EventosCTe.Where(q => q.CNPJEmissor == configCTe.CNPJEmissor))
                {
                    var retornoEvento = blEvento.EmitirEventoCTe(wsCom, certificadoEmissao, evento);
                    retornoEvento.ehCTe = true;
                    var sucesso = blEvento.EnviaRetornoEvento(evento, retornoEvento);
                    if (sucesso)
                        WorkerMessages.Add("Evento " + evento.TipoEvento + " CTe: " + evento.NFeID + " processado com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar " + evento.TipoEvento + " CTe para o ERP: " + evento.NFeID);
                }
            }

            return true;
        }

        /// <summary>
        /// Handles pending inutilizações for NFC-e and NF-e only; there are no MDF-e or CT-e lists
        /// here. The success and error lines carry no document ID, so several in one cycle print
        /// identical lines.
        /// </summary>
        private bool EmitirInutilizacoes(X509Certificate2 certificadoEmissao)
        {
            var CNPJEmpresaSelecionada = Utils.Utils.GetCnpjCertificado(certificadoEmissao);

            BlInutilizacao blInutilizacao = new BlInutilizacao();

            var inutilizacoes = blInutilizacao.GetInutilizacoesPendentes(CNPJEmpresaSelecionada);
            if (inutilizacoes == null)
            {
                this.WorkerMessages.Add("Erro ao buscar Inutilizações no ERP");
                return false;
            }
            // A null list is rebuilt from the single configuration stamped with the certificate's
            // CNPJ, or left empty, as in the other steps.
            if (inutilizacoes.ConfiguracoesNFe == null)
            {
                inutilizacoes.ConfiguracoesNFe = new List<ConfiguracaoNFE>();
                if (inutilizacoes.ConfiguracaoNFe != null)
                {
                    inutilizacoes.ConfiguracaoNFe.CNPJEmissor = CNPJEmpresaSelecionada;
                    inutilizacoes.ConfiguracoesNFe.Add(inutilizacoes.ConfiguracaoNFe);
                }
            }
            if (inutilizacoes.ConfiguracoesNFCe == null)
            {
                inutilizacoes.ConfiguracoesNFCe = new List<ConfiguracaoNFE>();
                if (inutilizacoes.ConfiguracaoNFCe != null)
                {
                    inutilizacoes.ConfiguracaoNFCe.CNPJEmissor = CNPJEmpresaSelecionada;
                    inutilizacoes.ConfiguracoesNFCe.Add(inutilizacoes.ConfiguracaoNFCe);
                }
            }
            foreach (var configNFCe in inutilizacoes.ConfiguracoesNFCe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configNFCe);
                                
                foreach (var inutilizacao in inutilizacoes.Inutilizacoes.Where(q => q.EhNFCe && q.CNPJEmissor == configNFCe.CNPJEmissor))
                {
                    var retornoInutilizacao = blInutilizacao.EmitirInutilizacao(wsCom, certificadoEmissao, inutilizacao);
                    var sucesso = blInutilizacao.EnviaRetornoInutilizacao(inutilizacao, retornoInutilizacao);
                    if (sucesso)
                        WorkerMessages.Add("Inutilizacação NFCe processada com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar Inutilização NFCe para o ERP");
                }
            }
            foreach (var configNFe in inutilizacoes.ConfiguracoesNFe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configNFe);
                                
                foreach (var inutilizacao in inutilizacoes.Inutilizacoes.Where(q => !q.EhNFCe && q.CNPJEmissor == configNFe.CNPJEmissor))
                {
                    var retornoInutilizacao = blInutilizacao.EmitirInutilizacao(wsCom, certificadoEmissao, inutilizacao);
                    var sucesso = blInutilizacao.EnviaRetornoInutilizacao(inutilizacao, retornoInutilizacao);
                    if (sucesso)
                        WorkerMessages.Add("Inutilizacação NFe processada com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar Inutilização NFe para o ERP");
                }
            }
            return true;
        }


        /// <summary>
        /// Last step of a cycle: fetches pending status queries and, per configuration, queries
        /// each document and returns the answer to the ERP. NFC-e and NF-e use EfetuaConsulta with
        /// their model, and MDF-e and CT-e use their own methods. Only the CT-e query also receives
        /// its configuration.
        /// </summary>
        private bool ConsultarDocumentosFiscais(X509Certificate2 certificadoEmissao)
        {
            var CNPJEmpresaSelecionada = Utils.Utils.GetCnpjCertificado(certificadoEmissao);

            BlConsulta blConsulta = new BlConsulta();

            var consultas = blConsulta.GetConsultasPendentes(CNPJEmpresaSelecionada);
            if (consultas == null)
            {
                WorkerMessages.Add("Erro ao buscar Consultas no ERP");
                return false;
            }
            // Same normalization as the other steps: a missing list is built from the single
            // configuration, stamped with the certificate's CNPJ, or left empty.
            if (consultas.ConfiguracoesNFe == null)
            {
                consultas.ConfiguracoesNFe = new List<ConfiguracaoNFE>();
                if (consultas.ConfiguracaoNFe != null)
                {
                    consultas.ConfiguracaoNFe.CNPJEmissor = CNPJEmpresaSelecionada;
                    consultas.ConfiguracoesNFe.Add(consultas.ConfiguracaoNFe);
                }
            }
            if (consultas.ConfiguracoesNFCe == null)
            {
                consultas.ConfiguracoesNFCe = new List<ConfiguracaoNFE>();
                if (consultas.ConfiguracaoNFCe != null)
                {
                    consultas.ConfiguracaoNFCe.CNPJEmissor = CNPJEmpresaSelecionada;
                    consultas.ConfiguracoesNFCe.Add(consultas.ConfiguracaoNFCe);
                }
            }
            if (consultas.ConfiguracoesMDFe == null)
            {
                consultas.ConfiguracoesMDFe = new List<ConfiguracaoNFE>();
                if (consultas.ConfiguracaoMDFe != null)
                {
                    consultas.ConfiguracaoMDFe.CNPJEmissor = CNPJEmpresaSelecionada;
                    consultas.ConfiguracoesMDFe.Add(consultas.ConfiguracaoMDFe);
                }
            }
            if (consultas.ConfiguracoesCTe == null)
            {
                consultas.ConfiguracoesCTe = new List<ConfiguracaoNFE>();
                if (consultas.ConfiguracaoCTe != null)
                {
                    consultas.ConfiguracaoCTe.CNPJEmissor = CNPJEmpresaSelecionada;
                    consultas.ConfiguracoesCTe.Add(consultas.ConfiguracaoCTe);
                }
            }
            foreach (var configNFCe in consultas.ConfiguracoesNFCe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configNFCe);

                foreach (var consulta in consultas.Consultas.Where(q => q.EhNFCe && q.CNPJEmissor == configNFCe.CNPJEmissor))
                {
                    var retornoConsulta = blConsulta.EfetuaConsulta(wsCom, certificadoEmissao, consulta, ModeloDocumentoFiscal.NFCE);
                    var sucesso = blConsulta.EnviaRetornoConsulta(consulta, retornoConsulta);
                    if (sucesso)
                        WorkerMessages.Add("NFCe " + consulta.NFeID + " consultada com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar Consulta NFCe para o ERP: " + consulta.NFeID);
                }
            }
            foreach (var configNFe in consultas.ConfiguracoesNFe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configNFe);

                foreach (var consulta in consultas.Consultas.Where(q => !q.EhNFCe && q.CNPJEmissor == configNFe.CNPJEmissor))
                {
                    var retornoConsulta = blConsulta.EfetuaConsulta(wsCom, certificadoEmissao, consulta, ModeloDocumentoFiscal.NFE);
                    var sucesso = blConsulta.EnviaRetornoConsulta(consulta, retornoConsulta);
                    if (sucesso)
                        WorkerMessages.Add("NFe " + consulta.NFeID + " consultada com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar Consulta NFe para o ERP: " + consulta.NFeID);
                }
            }
            foreach (var configMDFe in consultas.ConfiguracoesMDFe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configMDFe);

                foreach (var consulta in consultas.ConsultasMDFe.Where(q => q.CNPJEmissor == configMDFe.CNPJEmissor))
                {
                    var retornoConsulta = blConsulta.EfetuaConsultaMDFe(wsCom, certificadoEmissao, consulta);
                    // As in EmitirEventos, the MDF-e and CT-e returns are flagged before
                    // EnviaRetornoConsulta receives them.
                    retornoConsulta.ehMDFe = true;
                    var sucesso = blConsulta.EnviaRetornoConsulta(consulta, retornoConsulta);
                    if (sucesso)
                        WorkerMessages.Add("MDFe " + consulta.NFeID + " consultada com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar Consulta MDFe para o ERP: " + consulta.NFeID);
                }
            }
            foreach (var configCTe in consultas.ConfiguracoesCTe)
            {
                var wsCom = new WebServerComunication(certificadoEmissao, configCTe);

                foreach (var consulta in consultas.ConsultasCTe.Where(q => q.CNPJEmissor == configCTe.CNPJEmissor))
                {
                    var retornoConsulta = blConsulta.EfetuaConsultaCTe(wsCom, certificadoEmissao, consulta, configCTe);
                    retornoConsulta.ehCTe = true;
                    var sucesso = blConsulta.EnviaRetornoConsulta(consulta, retornoConsulta);
                    if (sucesso)
                        WorkerMessages.Add("CTe " + consulta.NFeID + " consultada com sucesso");
                    else
                        WorkerMessages.Add("Erro ao enviar Consulta CTe para o ERP: " + consulta.NFeID);
                }
            }
            return true;
        }

        /// <summary>
        /// Appends one line to the on-screen log label, which grows with AutoSize inside the
        /// scrolling panel, then scrolls to the bottom and repaints so the newest line shows at
        /// once. It touches controls directly, so it is called only on the UI thread; worker code
        /// goes through WorkerMessages instead.
        /// </summary>
        private void ConsoleWriteLine(string msg)
        {
            lblMensagens.Text += msg + Environment.NewLine;
            pnlScroll.VerticalScroll.Value = pnlScroll.VerticalScroll.Maximum;
            pnlScroll.Refresh();
        }

        /// <summary>
        /// Double-clicking the tray icon shows the window, undoes minimizing and brings it to the
        /// front.
        /// </summary>
        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
        }

        /// <summary>
        /// Closing proceeds only when the user answers Yes. Any other answer cancels the close, and
        /// the timers keep running.
        /// </summary>
        private void TelaInicial_FormClosing(object sender, FormClosingEventArgs e)
        {
            var popup = MessageBox.Show(this, "Esta ação irá finalizar a emissão de NF-e via certificado A3 do ERP!\n\n Deseja realmente fechar este aplicativo?",
                                      "Fechar Aplicativo", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (popup != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// CheckOnClick is set in the designer, so Checked already holds the toggled state here. It
        /// is saved as "1" or "0", the values iniciar reads at the next start, and applied to the
        /// startup registration at once.
        /// </summary>
        private void iniciarComWindowsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Properties.Settings.Default.IniciarComWindows = iniciarComWindowsToolStripMenuItem.Checked ? "1" : "0";
            Properties.Settings.Default.Save();
            Utils.Utils.SetLaunchAtStartup(iniciarComWindowsToolStripMenuItem.Checked);
        }
    }
}

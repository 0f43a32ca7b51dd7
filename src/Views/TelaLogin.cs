using SyveRel.API;
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace SyveRel.Views
{
    /// <summary>
    /// Login no ERP: guarda o token, o usuário e o app devolvidos para as chamadas seguintes
    /// </summary>
    public partial class TelaLogin : Form
    {
        public TelaLogin()
        {
            InitializeComponent();
            txtUrlApi.Text = Properties.Settings.Default.URLApiPersonalizada;
        }

        private void btnEntrar_Click(object sender, EventArgs e)
        {
            lblMensagem.Text = string.Empty;
            // O endereço da API, quando informado, passa a valer já para este login.
            var url = txtUrlApi.Text.Trim();
            Properties.Settings.Default.URLApiPersonalizada = string.IsNullOrEmpty(url) || url.EndsWith("/") ? url : url + "/";
            try
            {
                var autenticacao = APIComunication.GetInstance().EfetuaLogin(txtUsuario.Text, txtSenha.Text);
                Properties.Settings.Default.APIToken = autenticacao.Token;
                Properties.Settings.Default.APIUser = autenticacao.User;
                Properties.Settings.Default.APIApp = autenticacao.App;
                Properties.Settings.Default.Save();
                DialogResult = DialogResult.OK;
            }
            catch (WebException wEx) when (wEx.Response != null)
            {
                using (var leitor = new StreamReader(wEx.Response.GetResponseStream()))
                    lblMensagem.Text = "Falha no login: " + leitor.ReadToEnd();
            }
            catch (Exception ex)
            {
                lblMensagem.Text = "Falha no login: " + ex.Message;
            }
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}

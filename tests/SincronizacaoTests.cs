using SyveRel.Views;
using System;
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
        static string Mensagens(TelaInicial tela) => ((Label)Ambiente.Campo(tela, "lblMensagens")).Text;

        [Fact]
        public void LoginNaPartidaEscolheCertificadoEIniciaSincronizacao()
        {
            Ambiente.Reiniciar();
            Properties.Settings.Default.URLApiPersonalizada = string.Empty;
            using (var tela = new TelaInicial())
            {
                var janelas = new System.Collections.Generic.List<string>();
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

                Assert.Equal(new[] { "TelaLogin", "SeletorCertificado" }, janelas.Distinct());
                Assert.False(string.IsNullOrEmpty(Properties.Settings.Default.APIToken));
                Assert.Equal("teste", Properties.Settings.Default.APIUser);
                Assert.Contains(":" + Ambiente.Cnpj, Properties.Settings.Default.IdentificacaoCertificado);
                Assert.Contains("Login Efetuado", Mensagens(tela));
                Assert.Contains("Sincronização Iniciada", Mensagens(tela));
                Assert.DoesNotContain("Cadeia", Mensagens(tela));
            }
        }
    }
}

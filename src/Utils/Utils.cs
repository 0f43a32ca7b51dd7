using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SyveRel.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Chave do registro do usuário com os programas iniciados junto com o Windows
        /// </summary>
        private const string ChaveInicializacao = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string NomeAplicativo = "SyveRel";

        /// <summary>
        /// Acrescenta uma linha datada ao arquivo de log, na pasta do programa
        /// </summary>
        public static void WriteLog(string mensagem)
        {
            var arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
            File.AppendAllText(arquivo, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " - " + mensagem + Environment.NewLine);
        }

        /// <summary>
        /// Converte os bytes em texto hexadecimal, dois dígitos por byte
        /// </summary>
        public static string ToHexadecimalString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                hex.Append(b.ToString("X2"));
            return hex.ToString();
        }

        /// <summary>
        /// Lê o CNPJ da empresa no titular do certificado e-CNPJ, cujo CN é "NOME:CNPJ"
        /// </summary>
        public static string GetCnpjCertificado(X509Certificate2 certificado)
        {
            var nome = certificado.GetNameInfo(X509NameType.SimpleName, false);
            var separador = nome.LastIndexOf(':');
            if (separador < 0)
                throw new Exception("CNPJ não encontrado no certificado: " + certificado.Subject);
            return nome.Substring(separador + 1).Trim();
        }

        /// <summary>
        /// Recusa o certificado vazio (nenhum escolhido) e o que está fora do período de validade
        /// </summary>
        public static bool ValidaCertificado(X509Certificate2 certificado, out string mensagem)
        {
            if (certificado == null || certificado.Handle == IntPtr.Zero)
            {
                mensagem = "Nenhum certificado digital foi selecionado.";
                return false;
            }
            if (DateTime.Now < certificado.NotBefore || DateTime.Now > certificado.NotAfter)
            {
                mensagem = "O certificado " + certificado.Subject + " está fora do período de validade (" + certificado.NotBefore.ToString("dd/MM/yyyy") + " a " + certificado.NotAfter.ToString("dd/MM/yyyy") + ").";
                return false;
            }
            mensagem = "Certificado selecionado: " + certificado.Subject + ", válido até " + certificado.NotAfter.ToString("dd/MM/yyyy");
            return true;
        }

        /// <summary>
        /// Inclui ou retira o programa da inicialização do Windows do usuário atual
        /// </summary>
        public static void SetLaunchAtStartup(bool iniciar)
        {
            using (var chave = Registry.CurrentUser.CreateSubKey(ChaveInicializacao))
            {
                if (iniciar)
                    chave.SetValue(NomeAplicativo, "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                else
                    chave.DeleteValue(NomeAplicativo, false);
            }
        }
    }
}

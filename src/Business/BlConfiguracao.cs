/*
 * Fetches a company's configuration from the remote API and installs certificate chains by
 * unpacking a bundled zip and running its install script through cmd. Neither method lets an
 * exception escape: each turns failure into a null or false return.
 */
using SyveRel.API;
using SyveRel.Models.NotaFiscalEletronica;
using SyveRel.Models.NotaFiscalEletronica.Inutilizacao;
using SyveRel.Utils;
using System;
using SyveRel.Models;
using SyveRel.Models.NotaFiscalEletronica.Configuracao;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace SyveRel.Business
{
    public class BlConfiguracao
    {
        public ConfiguracaoEmpresa GetConfiguracao(string empresaCNPJ)
        {
            try
            {
                // Any exception from the API call is logged with its message and becomes null, so
                // callers must treat null as failure.
                return APIComunication.GetInstance().getConfiguracao(empresaCNPJ);
            }
            catch (Exception ex)
            {
                string erro = "Erro::Sincronizar::GetConfiguracao::" + ex.Message;
                Utils.Utils.WriteLog(erro);
                return null;
            }
        }

        public bool InstalaCertificados()
        {
            try
            {
                //descompacta os certificados
                try
                {
                    // Clears leftovers from an earlier run, because ExtractToDirectory throws if a
                    // target file already exists. A missing directory also throws here, and that
                    // is ignored.
                    Directory.Delete("CadeiasCertificado", true);
                }
                catch (Exception)
                { }
                ZipFile.ExtractToDirectory("CadeiasCertificado.zip", "CadeiasCertificado");

                FileInfo arquivoInstall = new FileInfo("CadeiasCertificado/install.bat");

                // iniciar processo para instalar certificados
                Process proc = new Process();
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.Verb = "runas";
                proc.StartInfo.FileName = "cmd.exe";
                proc.StartInfo.WorkingDirectory = arquivoInstall.Directory.FullName;
                // /C runs the batch file and then closes the shell. The quotes keep a path with
                // spaces as one argument. The working directory makes the script's relative paths
                // resolve inside the extracted folder.
                proc.StartInfo.Arguments = "/C \"" + arquivoInstall.FullName + "\"";
                proc.Start();
                proc.WaitForExit();

                // apagar arquivos de certificados
                Directory.Delete("CadeiasCertificado", true);

            }
            catch (Exception)
            {
                // Cleanup after a failure is best effort, so an error here cannot replace the
                // false result.
                try
                {
                    Directory.Delete("CadeiasCertificado", true);
                }
                catch (Exception)
                { }

                return false;
            }
            return true;
        }
    }
}

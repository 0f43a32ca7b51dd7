/*
 * Handles inutilização requests for NFe. Pending items for a company CNPJ are fetched through the
 * API singleton, and each Inutilizacao is signed over its infInut element and sent through
 * WebServerComunication. The RetornoInutilizacao is then posted back with retries. Fetch failures
 * surface as null, emit failures as RespostaEnvio text, and send failures as false.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using DFe = SyveRel.Models.NotaFiscalEletronica;
using SyveRel.Models.NotaFiscalEletronica.Inutilizacao;

namespace SyveRel.Business
{
    public class BlInutilizacao
    {
        /// <summary>
        /// Recupera Inutilizacoes Pendentes por CNPJ da empresa
        /// </summary>
        /// <param name="empresaCNPJ">CNPJ da empresa</param>
        /// <returns></returns>
        public InutilizacoesEmpresa GetInutilizacoesPendentes(string empresaCNPJ)
        {
            // On any exception the error is logged and null is returned, as in the other
            // pending-item fetches.
            try
            {
                return API.APIComunication.GetInstance().getInutilizacoesAguardando(empresaCNPJ);
            }
            catch (Exception ex)
            {
                string strError = "Erro::Sincronizar::getInutilizacoesAguardando::" + ex.Message;
                Utils.Utils.WriteLog(strError);
                return null;
            }
        }

        public RetornoInutilizacao EmitirInutilizacao(WebServerComunication webServer, X509Certificate2 certificado, Inutilizacao inutilizacao)
        {
            RetornoInutilizacao retorno = new RetornoInutilizacao(inutilizacao);
            try
            {
                DFe.AssinaturaDigital assinatura = new DFe.AssinaturaDigital();
                assinatura.Assinar(inutilizacao.XML, "infInut", certificado, "inutNFe");
                // Only the exact success text lets the request go out; any other signing message
                // is returned in RespostaEnvio, with XmlAssinado left unset.
                if (assinatura.mensagemResultado != "Assinatura realizada com sucesso")
                {
                    retorno.RespostaEnvio = assinatura.mensagemResultado;
                    return retorno;
                }
                retorno.XmlAssinado = assinatura.XMLStringAssinado;
                // The send takes only the signed XML, with no lot number. XmlEnvio then takes the
                // value of lastResponseFromServer.
                retorno.RespostaEnvio = webServer.InutilizacaoLoteNFe(assinatura.XMLStringAssinado);
                retorno.XmlEnvio = webServer.lastResponseFromServer;
            }
            catch (Exception ex)
            {
                // Any exception from signing or sending is stored as the response text instead of
                // being thrown.
                retorno.RespostaEnvio = ex.Message;
            }
            return retorno;
        }

        /// <summary>
        /// Envia o retorno da inutilizacao para o ERP
        /// </summary>
        /// <param name="inutilizacao"></param>
        /// <param name="retorno"></param>
        /// <returns></returns>
        public bool EnviaRetornoInutilizacao(Inutilizacao inutilizacao, RetornoInutilizacao retorno)
        {
            int tentativas = 0;
            bool result = false;
            // At most four send attempts are made, with no pause between them. tentativas reaches
            // 3 after three failures, and the fourth failure logs and returns false.
            while (true)
            {
                try
                {
                    API.APIComunication.GetInstance().EnviaRetornoInutilizacao(retorno);
                    result = true;
                    break;
                }
                catch (Exception ex)
                {
                    if (tentativas < 3)
                    {
                        tentativas++;
                        continue;
                    }
                    
                    // This message names no document, so the signed XML logged next is what
                    // identifies the failed return.
                    Utils.Utils.WriteLog("Erro ao enviar Inutilização para o ERP: " + ex.Message);
                    Utils.Utils.WriteLog("Assinado : " + retorno.XmlAssinado);
                    Utils.Utils.WriteLog("Resposta : " + retorno.RespostaEnvio);
                }
                break;
            }
            return result;
            
        }
    }
}

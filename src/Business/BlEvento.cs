/*
 * Signs and transmits fiscal document events and reports the outcome. Pending events for a company
 * CNPJ are fetched through the API singleton. Each Evento is signed with the given certificate and
 * sent through WebServerComunication for NFe, MDFe or CTe, and the filled RetornoEvento is posted
 * back with retries. The three emit methods share one sequence: build the return, sign, stop on
 * any signing message other than the success text, send, then copy the web service XML into the
 * return.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using DFe = SyveRel.Models.NotaFiscalEletronica;
using SyveRel.Models.NotaFiscalEletronica.Evento;
using SyveRel.Models.NotaFiscalEletronica.Inutilizacao;
using SyveRel.Utils;
using System.Text.RegularExpressions;

namespace SyveRel.Business
{
    public class BlEvento
    {
        /// <summary>
        /// Recupera Eventos Pendentes por CNPJ da empresa
        /// </summary>
        /// <param name="empresaCNPJ">CNPJ da empresa</param>
        /// <returns></returns>
        public EventosEmpresa GetEventosPendentes(string empresaCNPJ)
        {
            // Any exception is logged and turned into null, so callers must check for null.
            try
            {
                return  API.APIComunication.GetInstance().getEventosAguardando(empresaCNPJ);
            }
            catch (Exception ex)
            {
                string strError = "Erro::Sincronizar::getEventosAguardando::" + ex.Message;
                Utils.Utils.WriteLog(strError);
                return null;
            }
        }

        public RetornoEvento EmitirEvento(WebServerComunication webServer, X509Certificate2 certificado, Evento evento)
        {
            RetornoEvento retorno = new RetornoEvento(evento);
            try
            {
                DFe.AssinaturaDigital assinatura = new DFe.AssinaturaDigital();
                // The sibling emit methods make the same call and differ only in the last
                // argument: evento here, eventoMDFe and eventoCTe there.
                assinatura.Assinar(evento.XML, "infEvento", certificado, "evento");
                // Success is recognised only by an exact match on this text. Any other message
                // goes into RespostaEnvio, the event is not sent and XmlAssinado stays unset.
                if (assinatura.mensagemResultado != "Assinatura realizada com sucesso")
                {
                    retorno.RespostaEnvio = assinatura.mensagemResultado;
                    return retorno;
                }
                retorno.XmlAssinado = assinatura.XMLStringAssinado;
                retorno.RespostaEnvio = webServer.RecepcaoEventoNFe(assinatura.XMLStringAssinado, evento.NumeroLote);
                // XmlEnvio is copied from lastResponseFromServer right after the send. The CTe
                // method instead stores xmlEnviado here and puts the reply in XmlResposta.
                retorno.XmlEnvio = webServer.lastResponseFromServer;
            }
            catch (Exception ex)
            {
                // Exceptions from signing or sending become the RespostaEnvio text, so a
                // RetornoEvento is returned instead of the exception propagating.
                retorno.RespostaEnvio = ex.Message;
            }
            return retorno;
        }

        public RetornoEvento EmitirEventoMDFe(WebServerComunication webServer, X509Certificate2 certificado, Evento evento)
        {
            RetornoEvento retorno = new RetornoEvento(evento);
            try
            {
                DFe.AssinaturaDigital assinatura = new DFe.AssinaturaDigital();
                assinatura.Assinar(evento.XML, "infEvento", certificado, "eventoMDFe");
                if (assinatura.mensagemResultado != "Assinatura realizada com sucesso")
                {
                    retorno.RespostaEnvio = assinatura.mensagemResultado;
                    return retorno;
                }
                retorno.XmlAssinado = assinatura.XMLStringAssinado;
                retorno.RespostaEnvio = webServer.RecepcaoEventoMDFe(assinatura.XMLStringAssinado, evento.NumeroLote);
                retorno.XmlEnvio = webServer.lastResponseFromServer;
            }
            catch (Exception ex)
            {
                retorno.RespostaEnvio = ex.Message;
            }
            return retorno;
        }

        public RetornoEvento EmitirEventoCTe(WebServerComunication webServer, X509Certificate2 certificado, Evento evento)
        {
            RetornoEvento retorno = new RetornoEvento(evento);
            try
            {
                DFe.AssinaturaDigital assinatura = new DFe.AssinaturaDigital();
                assinatura.Assinar(evento.XML, "infEvento", certificado, "eventoCTe");
                if (assinatura.mensagemResultado != "Assinatura realizada com sucesso")
                {
                    retorno.RespostaEnvio = assinatura.mensagemResultado;
                    return retorno;
                }
                // Both patterns allow attributes on the opening tag, and the lazy group ends the
                // match at the first closing tag. For example, <chCTe>ABC</chCTe> matches as a
                // whole element, tags included, and is then passed to RemoveAllTags.
                string patternTipoEvento = @"<descEvento[^>]*>(.*?)</descEvento>";
                string patternChave = @"<chCTe[^>]*>(.*?)</chCTe>";

                // Both values are read from the unsigned evento.XML. Regex.Match gives an empty
                // Value when nothing matches, so each ?? fallback applies only if RemoveAllTags
                // returns null.
                string strTipoEvento = Regex.Match(evento.XML, patternTipoEvento).Value.RemoveAllTags() ?? "Evento CTE";
                string strChave = Regex.Match(evento.XML, patternChave).Value.RemoveAllTags() ?? "S/N";

                retorno.XmlAssinado = assinatura.XMLStringAssinado;
                // Unlike the NFe and MDFe sends, the CTe send takes the event description and key
                // instead of the lot number.
                retorno.RespostaEnvio = webServer.RecepcaoEventoCTe(assinatura.XMLStringAssinado, strTipoEvento, strChave);
                retorno.XmlEnvio = webServer.xmlEnviado;
                retorno.XmlResposta = webServer.lastResponseFromServer;
            }
            catch (Exception ex)
            {
                retorno.RespostaEnvio = ex.Message;
            }
            return retorno;
        }

        /// <summary>
        /// Envia o retorno do evento para o ERP
        /// </summary>
        /// <param name="evento"></param>
        /// <param name="retorno"></param>
        /// <returns></returns>
        public bool EnviaRetornoEvento(Evento evento, RetornoEvento retorno)
        {
            int tentativas = 0;
            bool result = false;
            while (true)
            {
                try
                {
                    API.APIComunication.GetInstance().EnviaRetornoEvento(retorno);
                    result = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Same scheme as in BlConsulta: at most four calls, then a single failure
                    // report and a false return.
                    if (tentativas < 3)
                    {
                        tentativas++;
                        continue;
                    }
                    
                    // On the final failure, three lines are logged: the event type and NFeID with
                    // the error, then the signed XML, then the response stored on the return.
                    Utils.Utils.WriteLog("Erro ao enviar Evento " + evento.TipoEvento + " para o ERP: " + evento.NFeID + ":" + ex.Message);
                    Utils.Utils.WriteLog("Assinado : " + retorno.XmlAssinado);
                    Utils.Utils.WriteLog("Resposta : " + retorno.RespostaEnvio);
                }
                break;
            }
            return result;
            
        }
    }
}

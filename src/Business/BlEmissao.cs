/*
 * Issues electronic fiscal documents (NF-e/NFC-e, MDF-e and CT-e) and reports their outcome. Each
 * Emitir method signs the XML with the given certificate unless it already carries a signature,
 * sends it through WebServerComunication, and stores the raw XML replies in a RetornoEmissao. For
 * NF-e and MDF-e it also polls the batch status by receipt and then queries the document itself.
 * The class has no fields: state travels in RetornoEmissao and in
 * webServer.lastResponseFromServer, which is read right after each send. The GetResultado methods
 * must run after an Emitir call, since they turn the XML it stored into one status line, and
 * EnviaRetornoEmissao posts the RetornoEmissao back through APIComunication.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Text;
using SyveRel.Utils;
using SyveRel.API;
using SyveRel.Models.NotaFiscalEletronica;
using SyveRel.Models.NotaFiscalEletronica.Emissao;
using System.IO;

namespace SyveRel.Business
{
    /// <summary>
    /// Stateless: every method works only on its arguments, so one instance can serve any number of
    /// emissions.
    /// </summary>
    public class BlEmissao
    {
        /// <summary>
        /// Fetches the emissions waiting for the given company CNPJ. It returns null on any
        /// exception and puts the error text in mensagemErro, which is empty only on success.
        /// </summary>
        public EmissoesEmpresa GetEmissoesPendentes(string empresaCNPJ, out string mensagemErro)
        {
            try
            {
                mensagemErro = string.Empty;

                // Every exception from the API call is caught below, so callers must check for
                // null rather than catch.
                return APIComunication.GetInstance().getEmissoesAguardando(empresaCNPJ);
            }
            catch (WebException wEx)
            {
                // The WebException message is the fallback; the response body, when it can be read
                // and is not empty, replaces it in both the log line and mensagemErro.
                var logError = "Erro::Sincronizar::getNotasAguardando::" + wEx.Message;
                mensagemErro = wEx.Message;
                try
                {
                    // wEx.Response is null when no HTTP response arrived, for example on a
                    // timeout. The NullReferenceException that follows is swallowed by the empty
                    // catch, so the plain message is kept.
                    var stream = new StreamReader(wEx.Response.GetResponseStream());
                    var response = stream.ReadToEnd();
                    if (!string.IsNullOrEmpty(response))
                    {
                        logError = "Erro::Sincronizar::getNotasAguardando::" + response;
                        mensagemErro = response;
                    }
                }
                catch (Exception){}

                // The log is written once per failure, after the message has been chosen.
                Utils.Utils.WriteLog(logError);
            }
            catch (Exception ex)
            {
                var logError = "Erro::Sincronizar::getNotasAguardando::" + ex.Message;
                mensagemErro = ex.Message;

                Utils.Utils.WriteLog(logError);
            }

            return null;
        }

        /// <summary>
        /// Método para realizar o envio da nota fiscal para autorização e após, obter seu resultado
        /// </summary>
        /// <param name="emissao"></param>
        public RetornoEmissao EmitirNFe(WebServerComunication webServer, X509Certificate2 certificado, ConfiguracaoNFE configNFe, Emissao emissao, ModeloDocumentoFiscal modelo)
        {
            //Cria o objeto do retorno da autorização.
            var retorno = new RetornoEmissao(emissao);

            try
            {
                // A document whose XMLNota already contains a Signature element is sent exactly as
                // received: it is not signed again, and for NFC-e no QR code node is added.
                if (!emissao.XMLNota.Contains("<Signature xmlns=\""))
                {
                    //Assinatura do XML gerado.
                    var assinaturaDigital = new AssinaturaDigital();
                    // An empty string is passed as the second argument here, while MDF-e passes
                    // "infMDFe" and CT-e passes "infCte".
                    assinaturaDigital.Assinar(emissao.XMLNota, string.Empty, certificado);

                    // Success is recognised only by this exact result text. Any other text ends
                    // the method early, with RespostaEnvio holding the signer's message and
                    // XmlAssinado left unset.
                    if (assinaturaDigital.mensagemResultado != "Assinatura realizada com sucesso")
                    {
                        retorno.RespostaEnvio = assinaturaDigital.mensagemResultado;
                        return retorno;
                    }

                    retorno.XmlAssinado = assinaturaDigital.XMLStringAssinado;

                    // The QR code node has to be inserted after signing, because it is built from
                    // the DigestValue of the signed XML.
                    if (modelo == ModeloDocumentoFiscal.NFCE)
                    {
                        retorno.XmlAssinado = GeraNode_infNFCeSupl(emissao.NFeID, retorno.XmlAssinado, configNFe, emissao.VersaoQRCode);
                    }
                }
                else
                {
                    retorno.XmlAssinado = emissao.XMLNota;
                }
                

                //Realiza o envio da NFe para autorização na SEFAZ.
                retorno.RespostaEnvio = webServer.EnviaNFe(retorno.XmlAssinado, emissao.NumeroLote, modelo == ModeloDocumentoFiscal.NFCE);
                // lastResponseFromServer is read immediately after EnviaNFe, so it holds the raw
                // reply to this send and not to a later call.
                retorno.XmlEnvioLote = webServer.lastResponseFromServer;

                //Verifica se o recibo foi retornado.
                if (retorno.RespostaEnvio.Contains("Recibo="))
                {
                    // Strips the prefix to leave the receipt number; for example,
                    // "Recibo=351000012345" becomes "351000012345".
                    var numeroRecibo = retorno.RespostaEnvio.Replace("Recibo=", string.Empty);

                    //Atualiza o status da resposta do envio.
                    retorno.XmlConsultaLote = webServer.ConsultaStatusLoteNFe(numeroRecibo, modelo).Replace("\n", "");

                    /*Caso o retorno da consulta no SEFAZ retorne em processamento, a aplicação realiza uma nova 
                     * tentativa de consulta o retorno da nota. Sendo assim, enquanto a SEFAZ retornar EmProcessamento
                     * a aplicação aguardara 5 segundos e realizara uma nova tentativa
                     * de consulta na SEFAZ.*/
                    var resultadoLote = string.Empty;

                    // Line feeds were removed from the reply before it is loaded here.
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaLote);

                    // The status node is reached by position only: the document's last node, its
                    // last child, then that child's first child. The loop reads the children of
                    // the first child of that node. A reply with shallower nesting throws a
                    // NullReferenceException, and the outer catch turns it into RespostaEnvio.
                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                // cStat replaces the whole text, so the result depends on element
                                // order. With cStat before xMotivo, lote 12 gives "Lote 12
                                // <xMotivo text> (Cod: <cStat>)". If xMotivo came first, the later
                                // cStat would overwrite it.
                                resultadoLote = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                resultadoLote = "Lote " + emissao.NumeroLote.ToString() + " " + item.InnerText + " " + resultadoLote;
                                break;
                        }
                    }
                    // The loop makes at most 10 more queries, each after a 5 s pause, so it waits
                    // about 50 s at most. The test is case-insensitive because of ToLower, so
                    // "Lote em processamento" keeps it polling.
                    for (int i = 0; i < 10; i++)
                    {
                        if (!resultadoLote.ToLower().Contains("em processamento"))
                        {
                            break;
                        }

                        // Blocks the calling thread for the whole wait.
                        Thread.Sleep(5000);

                        // Each pass overwrites XmlConsultaLote, so after the loop it holds the
                        // last reply, whether or not that reply is still in processing.
                        retorno.XmlConsultaLote = webServer.ConsultaStatusLoteNFe(numeroRecibo, modelo).Replace("\n", "");

                        responseXML.LoadXml(retorno.XmlConsultaLote);
                        responseElement = responseXML.LastChild.LastChild.FirstChild;

                        foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                        {
                            switch (item.Name)
                            {
                                case "cStat":
                                    resultadoLote = string.Format("(Cod: {0})", item.InnerText);
                                    break;
                                case "xMotivo":
                                    resultadoLote = "Lote " + emissao.NumeroLote.ToString() + " " + item.InnerText + " " + resultadoLote;
                                    break;
                            }
                        }                        
                    }
                }
                else
                {
                    // Without a receipt, RespostaEnvio keeps EnviaNFe's text and is only logged.
                    // Execution still goes on to the note query below.
                    Utils.Utils.WriteLog("Erro ao enviar NF-e para o ERP: " + emissao.NFeID + ":" + retorno.RespostaEnvio);
                }

                //Realiza um consulta da nota diretamente na SEFAZ.
                retorno.XmlConsultaNota = webServer.ConsultaStatusNFe(emissao.NFeID, modelo);
            }
            catch (Exception ex)
            {
                // Any failure in signing, sending, polling or parsing replaces RespostaEnvio with
                // the exception message. The XML fields filled before the failure are kept.
                retorno.RespostaEnvio = ex.Message;
            }

            return retorno;
        }

        /// <summary>
        /// Follows the same flow as EmitirNFe for MDF-e. It uses MDF-e service calls, has no model
        /// argument and does no QR code step. configMDFe is not read.
        /// </summary>
        public RetornoEmissao EmitirMDFe(WebServerComunication webServer, X509Certificate2 certificado, ConfiguracaoNFE configMDFe, Emissao emissao)
        {
            //Cria o objeto do retorno da autorização.
            var retorno = new RetornoEmissao(emissao, isMDFe: true);

            try
            {
                if (!emissao.XMLNota.Contains("<Signature xmlns=\""))
                {
                    //Assinatura do XML gerado.
                    var assinaturaDigital = new AssinaturaDigital();
                    // The tag name passed here differs from the NF-e and CT-e calls.
                    assinaturaDigital.Assinar(emissao.XMLNota, "infMDFe", certificado);

                    if (assinaturaDigital.mensagemResultado != "Assinatura realizada com sucesso")
                    {
                        retorno.RespostaEnvio = assinaturaDigital.mensagemResultado;
                        return retorno;
                    }

                    retorno.XmlAssinado = assinaturaDigital.XMLStringAssinado;
                }
                else
                {
                    retorno.XmlAssinado = emissao.XMLNota;
                }

                //Realiza o envio da MDFe para autorização na SEFAZ.
                retorno.RespostaEnvio = webServer.EnviaMDFe(retorno.XmlAssinado, emissao.NumeroLote);
                // Read straight after EnviaMDFe, for the same reason as in EmitirNFe.
                retorno.XmlEnvioLote = webServer.lastResponseFromServer;

                //Verifica se o recibo foi retornado.
                if (retorno.RespostaEnvio.Contains("Recibo="))
                {
                    // The receipt is taken the same way as for NF-e, by removing every "Recibo="
                    // from the reply text.
                    var numeroRecibo = retorno.RespostaEnvio.Replace("Recibo=", string.Empty);

                    //Atualiza o status da resposta do envio.
                    retorno.XmlConsultaLote = webServer.ConsultaStatusLoteMDFe(numeroRecibo).Replace("\n", "");

                    /*Caso o retorno da consulta no SEFAZ retorne em processamento, a aplicação realiza uma nova 
                     * tentativa de consulta o retorno da nota. Sendo assim, enquanto a SEFAZ retornar EmProcessamento
                     * a aplicação aguardara 5 segundos e realizara uma nova tentativa
                     * de consulta na SEFAZ.*/
                    var resultadoLote = string.Empty;
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaLote);

                    // The same positional path as in EmitirNFe, with the same
                    // NullReferenceException risk caught by the outer catch.
                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                resultadoLote = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                resultadoLote = "Lote " + emissao.NumeroLote.ToString() + " " + item.InnerText + " " + resultadoLote;
                                break;
                        }
                    }
                    // At most 10 extra queries, 5 s apart, stopping as soon as the text no longer
                    // contains "em processamento".
                    for (int i = 0; i < 10; i++)
                    {
                        if (!resultadoLote.ToLower().Contains("em processamento"))
                        {
                            break;
                        }

                        Thread.Sleep(5000);

                        retorno.XmlConsultaLote = webServer.ConsultaStatusLoteMDFe(numeroRecibo).Replace("\n", "");

                        responseXML.LoadXml(retorno.XmlConsultaLote);
                        responseElement = responseXML.LastChild.LastChild.FirstChild;

                        foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                        {
                            switch (item.Name)
                            {
                                case "cStat":
                                    resultadoLote = string.Format("(Cod: {0})", item.InnerText);
                                    break;
                                case "xMotivo":
                                    resultadoLote = "Lote " + emissao.NumeroLote.ToString() + " " + item.InnerText + " " + resultadoLote;
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // The log text names MDF-e but uses emissao.NFeID as the key.
                    Utils.Utils.WriteLog("Erro ao enviar MDF-e para o ERP: " + emissao.NFeID + ":" + retorno.RespostaEnvio);
                }

                //Realiza um consulta da nota diretamente na SEFAZ.
                retorno.XmlConsultaNota = webServer.ConsultaStatusMDFe(emissao.NFeID);
            }
            catch (Exception ex)
            {
                // Exceptions are turned into RespostaEnvio text, just as in EmitirNFe.
                retorno.RespostaEnvio = ex.Message;
            }

            return retorno;
        }

        /// <summary>
        /// CT-e is sent and answered in one call, so there is no receipt and no polling. The send's
        /// own reply serves as both the batch send XML and the batch query XML. modelo is not read.
        /// </summary>
        public RetornoEmissao EmitirCte(WebServerComunication webServer, X509Certificate2 certificado, ConfiguracaoNFE configCte, Emissao emissao, ModeloDocumentoFiscal modelo)
        {
            //Cria o objeto do retorno da autorização.
            var retorno = new RetornoEmissao(emissao, isCTE: true);

            try
            {
                if (!emissao.XMLNota.Contains("<Signature xmlns=\""))
                {
                    //Assinatura do XML gerado.
                    var assinaturaDigital = new AssinaturaDigital();
                    // The tag name passed to the signer is specific to CT-e.
                    assinaturaDigital.Assinar(emissao.XMLNota, "infCte", certificado);

                    if (assinaturaDigital.mensagemResultado != "Assinatura realizada com sucesso")
                    {
                        retorno.RespostaEnvio = assinaturaDigital.mensagemResultado;
                        return retorno;
                    }

                    retorno.XmlAssinado = assinaturaDigital.XMLStringAssinado;
                }
                else
                {
                    retorno.XmlAssinado = emissao.XMLNota;
                }

                //Realiza o envio da CTe para autorização na SEFAZ.
                retorno.RespostaEnvio = webServer.EnviaCTe(retorno.XmlAssinado, configCte.AmbienteEmissao == "2", true);
                // The environment flag is true when AmbienteEmissao is "2". The third argument is
                // always true here.
                retorno.XmlEnvioLote = webServer.lastResponseFromServer;
                // The same reply is stored twice, so GetResultadoEmissaoFromXmlCTe can read it
                // from XmlConsultaLote as it does for the other types.
                retorno.XmlConsultaLote = webServer.lastResponseFromServer;

                // Se a resposta for retorno de sucesso (autorizado) busca o retorno real da sefaz
                if (retorno.RespostaEnvio.Contains("Autorizado o uso")) {
                    // Checando retorno CStat na resposta da SEFAZ (XmlConsultaLote); RespostaEnvio
                    // guarda só o texto "xMotivo (Cod: ...)" de EnviaCTe
                    if (retorno.XmlConsultaLote.Contains("<cStat>100</cStat>"))
                    {
                        // Resgatando número do protocolo
                        var patternProt = @"<nProt[^>]*>(.*?)</nProt>";

                        // The regex runs without Singleline, so '.' does not match a line break;
                        // an nProt element split across lines is not found. Without a match,
                        // NumeroProtocolo keeps its earlier value.
                        if (Regex.IsMatch(retorno.XmlConsultaLote, patternProt))
                        {
                            // RemoveAllTags is applied to the whole match; for example
                            // "<nProt>135000000000001</nProt>" becomes "135000000000001".
                            retorno.NumeroProtocolo = Regex.Match(retorno.XmlConsultaLote, patternProt).Value.RemoveAllTags();
                        }
                    }

                    // The reply is parsed by the same positional path as the batch queries. An
                    // unexpected shape throws, and the catch below overwrites RespostaEnvio with
                    // the exception text.
                    var resultadoLote = string.Empty;
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaLote);

                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                resultadoLote = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                resultadoLote = "Chave CTE: " + emissao.NFeID + " " + item.InnerText + " " + resultadoLote;
                                break;
                        }
                    }
                }
                else
                {
                    // All three start empty, so if no retCTe block is found the log line reads
                    // "(Cod: ) .".
                    var mensagemRetornoErro = string.Empty;
                    var codigoErroAutorizacao = string.Empty;
                    var mensagemErroAutorizacao = string.Empty;

                    // Each pattern takes the first match and does not match across line breaks.
                    var patternExtractProt = @"<retCTe[^>]*>(.*?)</retCTe>";
                    var patternChCTe = @"<chCTe>(.*?)</chCTe>";
                    var patternCStat = @"<cStat>(.*?)</cStat>";
                    var patternXMotivo = @"<xMotivo>(.*?)</xMotivo>";
                    // Se a string de resposta contiver o retorno do protocolo (Ou seja houve erro de autorização retorna o cStat e a mensagem de erro)
                    if (Regex.IsMatch(webServer.lastResponseFromServer, patternExtractProt))
                    {
                        // chCTe, cStat and xMotivo are searched only inside the retCTe block, so
                        // matches from other parts of the reply are ignored.
                        var strProtocolo = Regex.Match(webServer.lastResponseFromServer, patternExtractProt).Value;
                        var chaveCTe = Regex.Match(strProtocolo, patternChCTe).Value.RemoveAllTags();

                        codigoErroAutorizacao = Regex.Match(strProtocolo, patternCStat).Value.RemoveAllTags();
                        mensagemErroAutorizacao = Regex.Match(strProtocolo, patternXMotivo).Value.RemoveAllTags();

                        mensagemRetornoErro = string.Format("CTe: {0} (Cod: {1}) {2}", chaveCTe, codigoErroAutorizacao, mensagemErroAutorizacao);
                    }

                    // Only the code and reason are logged. RespostaEnvio keeps EnviaCTe's text for
                    // the caller.
                    Utils.Utils.WriteLog("Erro ao enviar CT-e para o ERP: " + emissao.NFeID + ":" + "(Cod: " + codigoErroAutorizacao + ") " + mensagemErroAutorizacao + ".");
                }
            }
            catch (Exception ex)
            {
                // As in the other Emitir methods, the exception message becomes RespostaEnvio.
                retorno.RespostaEnvio = ex.Message;
            }

            return retorno;
        }

        //Procedimento realizado em NFCe
        public string GeraNode_infNFCeSupl(string nfeId, string xmlAssinado, ConfiguracaoNFE configuracao, VersaoQRCode versaoQRCode)
        {
            // Stays empty when there is no dest block or it has neither CPF nor CNPJ; then cDest
            // is left out of the version 1.00 parameters.
            var doc = string.Empty;

            // None of the patterns in this method use Singleline, so each element must sit on one
            // line of the signed XML to be found.
            var dest = "<dest[^>]*>(.*?)</dest>";

            if (Regex.IsMatch(xmlAssinado, dest))
            {
                var destXML = Regex.Match(xmlAssinado, dest).Value;

                var cpf = @"<CPF[^>]*>(.*?)</CPF>";

                // CPF is checked first, so CNPJ is used only when dest has no CPF.
                if (Regex.IsMatch(destXML, cpf))
                {
                    doc = Regex.Match(destXML, cpf).Value.RemoveAllTags();
                }
                else
                {
                    var cnpj = @"<CNPJ[^>]*>(.*?)</CNPJ>";

                    if (Regex.IsMatch(destXML, cnpj))
                    {
                        doc = Regex.Match(destXML, cnpj).Value.RemoveAllTags();
                    }
                }
            }

            var digVal = string.Empty;
            // Takes the first DigestValue in the signed XML. If none is found, digVal stays empty
            // and is encoded as an empty value.
            var digestval = @"<DigestValue[^>]*>(.*?)</DigestValue>";
            if (Regex.IsMatch(xmlAssinado, digestval))
                digVal = Regex.Match(xmlAssinado, digestval).Value.RemoveAllTags();

            // Totals default to 0. TryParse also sets 0 when the text cannot be parsed.
            var vNF = 0.0;
            var vIpi = 0.0;
            var vIcms = 0.0;
            var vST = 0.0;

            // Every total is searched only inside the first total block.
            var total = "<total[^>]*>(.*?)</total>";

            if (Regex.IsMatch(xmlAssinado, total))
            {
                var totalXml = Regex.Match(xmlAssinado, total).Value;

                var xml_vNF = @"<vNF[^>]*>(.*?)</vNF>";
                var xml_vIpi = @"<vIPI[^>]*>(.*?)</vIPI>";
                var xml_vIcms = @"<vICMS[^>]*>(.*?)</vICMS>";
                var xml_vST = @"<vST[^>]*>(.*?)</vST>";

                // The dot becomes a comma before parsing under the current culture, so with a
                // comma-decimal culture "12.50" becomes "12,50", which gives 12.5.
                if (Regex.IsMatch(totalXml, xml_vNF))
                    double.TryParse(Regex.Match(totalXml, xml_vNF).Value.RemoveAllTags().Replace(".", ","), out vNF);

                if (Regex.IsMatch(totalXml, xml_vIpi))
                    double.TryParse(Regex.Match(totalXml, xml_vIpi).Value.RemoveAllTags().Replace(".", ","), out vIpi);

                if (Regex.IsMatch(totalXml, xml_vIcms))
                    double.TryParse(Regex.Match(totalXml, xml_vIcms).Value.RemoveAllTags().Replace(".", ","), out vIcms);

                if (Regex.IsMatch(totalXml, xml_vST))
                    double.TryParse(Regex.Match(totalXml, xml_vST).Value.RemoveAllTags().Replace(".", ","), out vST);
            }

            // parametrosQrCode holds the QR payload. vConteudo holds the infNFeSupl XML that is
            // returned inside the signed document.
            var parametrosQrCode = new StringBuilder();
            var vConteudo = new StringBuilder();

            // Version 1.00 uses named query parameters and puts an uppercase hash in the URL. The
            // other version uses a pipe-separated "p" value with the hash appended as it comes
            // from ToHexadecimalString.
            if (versaoQRCode == VersaoQRCode.v1_00)
            {
                // Parameter order matters, because the hash below is computed over this exact
                // string.
                parametrosQrCode.AppendFormat("chNFe={0}", nfeId);
                parametrosQrCode.Append("&nVersao=100");
                parametrosQrCode.AppendFormat("&tpAmb={0}", configuracao.AmbienteEmissao);

                // FormatSemCaracteres is applied to the document number before it is added.
                if (!string.IsNullOrEmpty(doc))
                    parametrosQrCode.AppendFormat("&cDest={0}", doc.FormatSemCaracteres());

                var emiPattern = @"<dhEmi[^>]*>(.*?)</dhEmi>";

                var dhEmi = Regex.Match(xmlAssinado, emiPattern).Value.RemoveAllTags();

                // dhEmi and digVal go into the URL as lowercase hex of their UTF-8 bytes, not as
                // raw text.
                parametrosQrCode.AppendFormat("&dhEmi={0}", Utils.Utils.ToHexadecimalString(Encoding.UTF8.GetBytes(dhEmi)).ToLower());
                parametrosQrCode.AppendFormat("&vNF={0}", vNF.FormatNumber());
                parametrosQrCode.AppendFormat("&vICMS={0}", vIcms.FormatNumber());
                parametrosQrCode.AppendFormat("&digVal={0}", Utils.Utils.ToHexadecimalString(Encoding.UTF8.GetBytes(digVal)).ToLower());


                // The hash input is the parameters plus "&cIdToken=" followed by the padded token
                // id and then the token itself. The token is hashed but never placed in the URL.
                var bytesConteudo = Encoding.UTF8.GetBytes(parametrosQrCode.ToString() + string.Format("&cIdToken={0}{1}", configuracao.NFCeCodigoToken.CompleteLength("0", 6, true), configuracao.NFCeToken));


                var csp = System.Security.Cryptography.SHA1.Create();

                var cHashQrCode = Utils.Utils.ToHexadecimalString(csp.ComputeHash(bytesConteudo));


                // The URL repeats the parameters and the token id, then adds the uppercased SHA-1
                // hex. The token used in the hash is left out.
                var cUrlQrCode = configuracao.WsConsultaNFCe + parametrosQrCode.ToString() + "&cIdToken=" + configuracao.NFCeCodigoToken.CompleteLength("0", 6, true) + "&cHashQRCode=" + cHashQrCode.ToUpper();

                vConteudo.Append("<infNFeSupl>");
                // The URL is wrapped in CDATA so the '&' separators need no XML escaping.
                vConteudo.AppendFormat("<qrCode><![CDATA[{0}]]></qrCode>", cUrlQrCode.Trim());

                // urlChave is added only for configuration version "4.00".
                if (configuracao.Versao == "4.00")
                {
                    vConteudo.AppendFormat("<urlChave>{0}</urlChave>", configuracao.WsConsultaPublicaNFCe.Trim());
                }

                vConteudo.Append("</infNFeSupl>");
            }
            else
            {
                // The URL is built in one of two forms, depending on tpEmis in the signed XML.
                string cUrlQrCode = string.Empty;

                var pattern = @"<tpEmis[^>]*>(.*?)</tpEmis>";
                var tpEmis = Regex.Match(xmlAssinado, pattern).Value.RemoveAllTags();

                // Only tpEmis "1" takes the short form without date, value and digest. Any other
                // value, including a missing tpEmis, takes the longer form below.
                if (tpEmis == "1")
                {
                    // Example: key K, environment 2 and token id 1 give "K|2|2|1". The CSC is
                    // appended only for hashing, and the result becomes "K|2|2|1|<hash>".
                    parametrosQrCode.AppendFormat("{0}|2|{1}|{2}", nfeId, configuracao.AmbienteEmissao, configuracao.NFCeCodigoToken);


                    // The CSC is appended right after the payload with no separator.
                    var bytesConteudo = Encoding.UTF8.GetBytes(string.Format("{0}{1}", parametrosQrCode.ToString(), configuracao.NFCeToken));

                    var csp = System.Security.Cryptography.SHA1.Create();

                    var cHashQrCode = Utils.Utils.ToHexadecimalString(csp.ComputeHash(bytesConteudo));

                    parametrosQrCode.AppendFormat("|{0}", cHashQrCode);


                    // Only the part of WsConsultaNFCe before the first '?' is kept, and the
                    // payload is then added as "?p=".
                    cUrlQrCode = string.Format("{0}?p={1}", configuracao.WsConsultaNFCe.Split('?')[0], parametrosQrCode.ToString());
                }
                else
                {
                    var emiPattern = @"<dhEmi[^>]*>(.*?)</dhEmi>";
                    var dhEmi = Regex.Match(xmlAssinado, emiPattern).Value.RemoveAllTags();


                    // Substring(8, 2) takes the two day digits of an ISO dhEmi value, which has
                    // the form yyyy-MM-ddThh:mm:ss. It throws if no dhEmi was found or the value
                    // is shorter than 10 characters. vNF is printed with two decimals and a dot
                    // whatever the culture, so 12.5 becomes "12.50". The last payload field is
                    // the CSC id (NFCeCodigoToken), as in the online form; the CSC itself
                    // (NFCeToken) is only appended before hashing.
                    parametrosQrCode.AppendFormat("{0}|2|{1}|{2}|{3}|{4}|{5}", nfeId, configuracao.AmbienteEmissao, dhEmi.Substring(8, 2), vNF.ToString("0.00").Replace(",", "."),
                        Utils.Utils.ToHexadecimalString(Encoding.UTF8.GetBytes(digVal)).ToLower(), configuracao.NFCeCodigoToken);


                    // The hash is computed the same way as in the online case: the payload plus
                    // the CSC, hashed with SHA-1.
                    var bytesConteudo = Encoding.UTF8.GetBytes(string.Format("{0}{1}", parametrosQrCode.ToString(), configuracao.NFCeToken));



                    var csp = System.Security.Cryptography.SHA1.Create();

                    var cHashQrCode = Utils.Utils.ToHexadecimalString(csp.ComputeHash(bytesConteudo));

                    parametrosQrCode.AppendFormat("|{0}", cHashQrCode);


                    cUrlQrCode = string.Format("{0}?p={1}", configuracao.WsConsultaNFCe.Split('?')[0], parametrosQrCode.ToString());
                }

                vConteudo.Append("<infNFeSupl>");
                // In this version the URL is written without CDATA, and urlChave is always
                // included whatever configuration version is set.
                vConteudo.AppendFormat("<qrCode>{0}</qrCode>", cUrlQrCode.Trim());
                vConteudo.AppendFormat("<urlChave>{0}</urlChave>", configuracao.WsConsultaPublicaNFCe.Trim());
                vConteudo.Append("</infNFeSupl>");
            }

            // The signed XML is split at the opening of the Signature element, and infNFeSupl is
            // inserted directly before it. This assumes the XML holds a signature; without one,
            // splitXml[1] throws.
            var splitXml = xmlAssinado.Split(new[] { "<Signature xmlns=\"" }, StringSplitOptions.None);
            return splitXml[0] + vConteudo.ToString() + "<Signature xmlns=\"" + splitXml[1];
        }

        /// <summary>
        /// Builds one status line for NF-e from the XML stored by EmitirNFe. A protNFe in the batch
        /// reply takes precedence, then the note query reply. If there is no note query reply,
        /// RespostaEnvio is returned as is. Parsing exceptions are not caught here.
        /// </summary>
        public string GetResultadoEmissaoFromXmlLote(RetornoEmissao retorno, int numeroLote)
        {
            var resultado = string.Empty;

            var protNFePattern = @"<protNFe[^>]*>(.*?)</protNFe>";
            var chNFePattern = @"<chNFe>(.*?)</chNFe>";
            var cStatPattern = @"<cStat>(.*?)</cStat>";
            var xMotivoPattern = @"<xMotivo>(.*?)</xMotivo>";

            // The batch reply is checked first, so a protocol found there is returned even if the
            // note query says something else.
            if (!string.IsNullOrEmpty(retorno.XmlConsultaLote))
            {
                if (Regex.IsMatch(retorno.XmlConsultaLote, protNFePattern))
                {
                    var xmlProtNFe = Regex.Match(retorno.XmlConsultaLote, protNFePattern).Value;

                    var xchNFe = Regex.Match(xmlProtNFe, chNFePattern).Value.RemoveAllTags();
                    var xCstat = Regex.Match(xmlProtNFe, cStatPattern).Value.RemoveAllTags();
                    var xMotivo = Regex.Match(xmlProtNFe, xMotivoPattern).Value.RemoveAllTags();


                    // Example: chNFe K, cStat 100 and xMotivo "Autorizado o uso da NF-e" give "NFe
                    // K (Cod: 100) Autorizado o uso da NF-e".
                    return string.Format("NFe {2} (Cod: {0}) {1}", xCstat, xMotivo, xchNFe);
                }
                else
                {
                    // This branch's text is not carried into the method's result. Only the note
                    // query below decides what is returned when there is no protNFe.
                    var resultadoLote = string.Empty;
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaLote);

                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                resultadoLote = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                resultadoLote = "Lote " + numeroLote.ToString() + " " + item.InnerText + " " + resultadoLote;
                                break;
                        }
                    }
                }
            }

            // An empty note query ends the method with the send text, whatever the batch reply
            // held.
            if (!string.IsNullOrEmpty(retorno.XmlConsultaNota))
            {

                // A protNFe in the note query is formatted the same way as one in the batch reply.
                if (Regex.IsMatch(retorno.XmlConsultaNota, protNFePattern))
                {
                    var xmlProtNFe = Regex.Match(retorno.XmlConsultaNota, protNFePattern).Value;

                    var xchNFe = Regex.Match(xmlProtNFe, chNFePattern).Value.RemoveAllTags();
                    var xCstat = Regex.Match(xmlProtNFe, cStatPattern).Value.RemoveAllTags();
                    var xMotivo = Regex.Match(xmlProtNFe, xMotivoPattern).Value.RemoveAllTags();

                    return string.Format("NFe {2} (Cod: {0}) {1}", xCstat, xMotivo, xchNFe);
                }
                else
                {
                    // The positional path and cStat/xMotivo order rules are the same as in
                    // EmitirNFe.
                    var resultadoNota = string.Empty;
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaNota);

                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                resultadoNota = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                // The batch number is used as the label even though this text
                                // comes from the note query.
                                resultadoNota = "Lote " + numeroLote.ToString() + " " + item.InnerText + " " + resultadoNota;
                                break;
                        }
                    }
                    resultado = resultadoNota;
                }
            }
            else
            {
                return retorno.RespostaEnvio;
            }

            // A note query without protNFe gives its own status text, "Lote 7 <reason> (Cod: 217)".
            return resultado;
        }
        /// <summary>
        /// The same order of checks as GetResultadoEmissaoFromXmlLote, using protMDFe and chMDFe
        /// elements and an "MDFe" prefix.
        /// </summary>
        public string GetResultadoEmissaoFromXmlLoteMDFe(RetornoEmissao retorno, int numeroLote)
        {
            var resultado = string.Empty;
            
            // Each variable keeps its NF-e name but holds the MDF-e pattern.
            var protNFePattern = @"<protMDFe[^>]*>(.*?)</protMDFe>";
            var chNFePattern = @"<chMDFe>(.*?)</chMDFe>";
            var cStatPattern = @"<cStat>(.*?)</cStat>";
            var xMotivoPattern = @"<xMotivo>(.*?)</xMotivo>";

            if (!string.IsNullOrEmpty(retorno.XmlConsultaLote))
            {
                if (Regex.IsMatch(retorno.XmlConsultaLote, protNFePattern))
                {
                    var xmlProtNFe = Regex.Match(retorno.XmlConsultaLote, protNFePattern).Value;

                    var xchNFe = Regex.Match(xmlProtNFe, chNFePattern).Value.RemoveAllTags();
                    var xCstat = Regex.Match(xmlProtNFe, cStatPattern).Value.RemoveAllTags();
                    var xMotivo = Regex.Match(xmlProtNFe, xMotivoPattern).Value.RemoveAllTags();


                    return string.Format("MDFe {2} (Cod: {0}) {1}", xCstat, xMotivo, xchNFe);
                }
                else
                {
                    var resultadoLote = string.Empty;
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaLote);

                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                resultadoLote = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                resultadoLote = "Lote " + numeroLote.ToString() + " " + item.InnerText + " " + resultadoLote;
                                break;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(retorno.XmlConsultaNota))
            {

                if (Regex.IsMatch(retorno.XmlConsultaNota, protNFePattern))
                {
                    var xmlProtNFe = Regex.Match(retorno.XmlConsultaNota, protNFePattern).Value;

                    var xchNFe = Regex.Match(xmlProtNFe, chNFePattern).Value.RemoveAllTags();
                    var xCstat = Regex.Match(xmlProtNFe, cStatPattern).Value.RemoveAllTags();
                    var xMotivo = Regex.Match(xmlProtNFe, xMotivoPattern).Value.RemoveAllTags();

                    return string.Format("MDFe {2} (Cod: {0}) {1}", xCstat, xMotivo, xchNFe);
                }
                else
                {
                    var resultadoNota = string.Empty;
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaNota);

                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                resultadoNota = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                resultadoNota = "Lote " + numeroLote.ToString() + " " + item.InnerText + " " + resultadoNota;
                                break;
                        }
                    }
                    resultado = resultadoNota;
                }
            }
            else
            {
                return retorno.RespostaEnvio;
            }

            return resultado;
        }

        /// <summary>
        /// The same order of checks for CT-e, with no batch number: the fallback texts start with
        /// "CTe" and the protocol line reads "CTe &lt;key&gt; (Cod: ...) ...".
        /// </summary>
        public string GetResultadoEmissaoFromXmlCTe(RetornoEmissao retorno)
        {
            var resultado = string.Empty;

            var protNFePattern = @"<protCTe[^>]*>(.*?)</protCTe>";
            var chNFePattern = @"<chCTe>(.*?)</chCTe>";
            var cStatPattern = @"<cStat>(.*?)</cStat>";
            var xMotivoPattern = @"<xMotivo>(.*?)</xMotivo>";

            if (!string.IsNullOrEmpty(retorno.XmlConsultaLote))
            {
                // The patterns do not match across line breaks, so a multi-line reply is joined
                // into one line before a second try.
                if (!Regex.IsMatch(retorno.XmlConsultaLote, protNFePattern))
                {
                    // This writes back into retorno.XmlConsultaLote, so the caller's object keeps
                    // the joined text.
                    var lines = retorno.XmlConsultaLote.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    retorno.XmlConsultaLote = string.Join(" ", lines);
                }
                // Checked again after joining, so a protCTe that spanned lines is now found.
                if (Regex.IsMatch(retorno.XmlConsultaLote, protNFePattern))
                {
                    var xmlProtNFe = Regex.Match(retorno.XmlConsultaLote, protNFePattern).Value;

                    var xchNFe = Regex.Match(xmlProtNFe, chNFePattern).Value.RemoveAllTags();
                    var xCstat = Regex.Match(xmlProtNFe, cStatPattern).Value.RemoveAllTags();
                    var xMotivo = Regex.Match(xmlProtNFe, xMotivoPattern).Value.RemoveAllTags();
                
                    return string.Format("CTe {2} (Cod: {0}) {1}", xCstat, xMotivo, xchNFe);
                }
                else
                {
                    var resultadoLote = string.Empty;
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaLote);

                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                resultadoLote = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                // Unlike the NF-e and MDF-e versions, this text has no batch
                                // number, for example "CTe <xMotivo> (Cod: <cStat>)".
                                resultadoLote = "CTe " + item.InnerText + " " + resultadoLote;
                                break;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(retorno.XmlConsultaNota))
            {

                if (Regex.IsMatch(retorno.XmlConsultaNota, protNFePattern))
                {
                    var xmlProtNFe = Regex.Match(retorno.XmlConsultaNota, protNFePattern).Value;

                    var xchNFe = Regex.Match(xmlProtNFe, chNFePattern).Value.RemoveAllTags();
                    var xCstat = Regex.Match(xmlProtNFe, cStatPattern).Value.RemoveAllTags();
                    var xMotivo = Regex.Match(xmlProtNFe, xMotivoPattern).Value.RemoveAllTags();

                    return string.Format("CTe {2} (Cod: {0}) {1}", xCstat, xMotivo, xchNFe);
                }
                else
                {
                    var resultadoNota = string.Empty;
                    var responseXML = new XmlDocument();
                    responseXML.LoadXml(retorno.XmlConsultaNota);

                    var responseElement = responseXML.LastChild.LastChild.FirstChild;

                    foreach (XmlNode item in responseElement.FirstChild.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "cStat":
                                resultadoNota = string.Format("(Cod: {0})", item.InnerText);
                                break;
                            case "xMotivo":
                                resultadoNota = "CTe " + item.InnerText + " " + resultadoNota;
                                break;
                        }
                    }
                    resultado = resultadoNota;
                }
            }
            else
            {
                // Without a note query reply, the text saved from the send is returned.
                return retorno.RespostaEnvio;
            }

            return resultado;
        }

        /// <summary>
        /// Envia as informações da nota fiscal para os servidores do TelriRa
        /// </summary>
        /// <param name="emissao"></param>
        /// <param name="retorno"></param>
        public bool EnviaRetornoEmissao(Emissao emissao, RetornoEmissao retorno)
        {
            // A failed call is retried at once with no pause. With retries capped at 3 there are
            // at most 4 attempts: the counter goes 0→1→2→3, and the fourth failure is logged.
            var retries = 0;
            var terminate = false;

            while (true)
            {
                try
                {
                    // Success sets terminate, and the break after the try/catch ends the loop.
                    APIComunication.GetInstance().EnviaRetornoEmissao(retorno);
                    terminate = true;
                }
                catch (Exception ex)
                {
                    // continue skips the break, so the call is made again.
                    if (retries < 3)
                    {
                        retries++;
                        continue;
                    }

                    // ehMDFe and ehCTE choose the document type named in the log line. When
                    // neither is set, the line names NF-e.
                    if (!retorno.ehMDFe && !retorno.ehCTE)
                    {
                        Utils.Utils.WriteLog("Erro ao enviar NF-e para o ERP: " + emissao.NFeID + ":" + ex.Message);
                    }
                    else if (retorno.ehCTE)
                    {
                        Utils.Utils.WriteLog("Erro ao enviar CT-e para o ERP: " + emissao.NFeID + ":" + ex.Message);
                    }
                    else
                    {
                        Utils.Utils.WriteLog("Erro ao enviar MDF-e para o ERP: " + emissao.NFeID + ":" + ex.Message);
                    }
                    // After the last failure, the signed XML and the send reply are logged as
                    // well.
                    Utils.Utils.WriteLog("Assinado : " + retorno.XmlAssinado);
                    Utils.Utils.WriteLog("Resposta : " + retorno.RespostaEnvio);
                }

                break;
            }

            // True only when a call succeeded. False means all 4 attempts failed and were logged.
            return terminate;
        }
    }
}

using SyveRel.Models.NotaFiscalEletronica;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace SyveRel.Business
{
    /// <summary>
    /// Classe para método relacionados aos WebServers da SEFAZ
    /// </summary>
    public class WebServerComunication
    {
        #region Instancias

        /// <summary>
        /// Client certificate attached to every request in sendRequisition; all calls on this
        /// instance authenticate with it.
        /// </summary>
        private X509Certificate2 certificado;
        /// <summary>
        /// Source of every service URL, the layout version, the state code and the environment used
        /// to build the requests.
        /// </summary>
        private ConfiguracaoNFE config;

        #endregion Instancias

        #region Construtor

        /// <summary>
        /// Construtor para comunicação com WebServers da SEFAZ 
        /// </summary>
        /// <param name="certificado">Certificado digital do cliente</param>
        /// <param name="config">Configurações do DFe</param>
        public WebServerComunication(X509Certificate2 certificado, ConfiguracaoNFE config)
        {
            this.certificado = certificado;
            this.config = config;
        }

        #endregion Construtor

        #region Propriedades

        /// <summary>
        /// Última resposta retornada pelo servidor da SEFAZ
        /// </summary>
        public string lastResponseFromServer { get; set; }

        /// <summary>
        /// Xml enviado por último para a sefaz
        /// </summary>
        public string xmlEnviado { get; set; }

        #endregion Propriedades

        #region Métodos Públicos

        /// <summary>
        /// Enviar Lote de NFe
        /// </summary>
        /// <param name="nfeXML">XML da NFe a ser transmitida.</param>
        /// <param name="lote">Número do Lote.</param>
        /// <param name="EhNFCe">Informa se o documento é uma NFC-e</param>
        /// <returns>Retorno da mensagem da SEFAZ</returns>
        public string EnviaNFe(string nfeXML, int lote, bool EhNFCe)
        {
            // Every failure in this method, including XML parsing of the reply, comes back as a
            // message string rather than an exception, so callers must inspect the returned text.
            try
            {
                //Variável que armazena o tipo de requisição síncrona que será feita
                var sincrono = false;

                var versao = config.Versao;
                string Nfenamespace = string.Empty;
                // Layout 4.00 takes its namespace from the URL's "?" suffix or file name as
                // written; older layouts rebuild the casing from a fixed word list in
                // GetNamespaceDados.
                if (config.Versao != "4.00")
                    Nfenamespace = GetNamespaceDados(config.WsRecepcaoLote);
                else
                    Nfenamespace = NovoGetNamespaceDados(config.WsRecepcaoLote);

                StringBuilder envelope = new StringBuilder();
                envelope.AppendFormat("<enviNFe {0} {1}>", "xmlns=\"http://www.portalfiscal.inf.br/nfe\"", "versao=\"" + versao + "\"");
                envelope.AppendFormat("<idLote>{0}</idLote>", lote);
                // The indSinc element exists only after layout 2.00, so for 2.00 the batch is
                // always sent without it and read as asynchronous.
                if (!config.Versao.Equals("2.00"))
                {
                    //Se estiver enviando NFC-e, o lote é enviado de forma síncrona.
                    if (EhNFCe) sincrono = true;

                    // indSinc 1 asks the server to authorise the batch in the same reply
                    // (protNFe); 0 makes it return a receipt number to poll later.
                    envelope.AppendFormat("<indSinc>{0}</indSinc>", sincrono ? 1 : 0);
                }
                //Recebe o XML com a assinatura EnviNfe e o converte para string
                envelope.Append(nfeXML.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty));
                // The signed document is embedded as raw text, so only the exact lowercase "utf-8"
                // declaration is removed; any other declaration form would stay inside enviNFe and
                // make the body invalid XML.
                envelope.Append("</enviNFe>");

                // SecurityProtocol is process-wide, so this setting also applies to every other
                // connection the program opens afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls12;

                // Cria objeto de conexão com o webservice da Sefaz
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.WsRecepcaoLote);

                //1º (Primeiro) Passo para comunicação com o webservice da Sefaz 
                //Verificar se Código do UF da configuração é 'Pernambuco'
                //Verificar se o link é diferente do RS
                if (config.CodigoUF == "26" && !config.WsRecepcaoLote.Contains("sefazvirtual.rs"))
                {
                    // The SOAPAction header is only added for state code 26 when the batch URL is
                    // not the shared RS virtual service; other states and versions go without it.
                    if (config.Versao == "3.10")
                        webRequest.Headers.Add("SOAPAction", "/nfeAutorizacaoLote");
                    else if (config.Versao == "4.00")
                        webRequest.Headers.Add("SOAPAction", "/NFeAutorizacao4");
                }

                // Envia a requisição ao servidor
                sendRequisition(webRequest, GeraSoapEnvelope(Nfenamespace, config.Versao, envelope.ToString().Trim(), true));

                // Obtem a resposta da requisição
                string soapResult = getSoapResponse(webRequest);

                //-->Propriedade que guarda o valor de retorno do WebService
                lastResponseFromServer = soapResult;

                #region Parece que-> Recibo 

                //-->Variveis de controle para consumir o retorno do WebService
                string cStatRetorno = string.Empty;
                string xMotivo = string.Empty;
                string dhRecbto = string.Empty;

                //-->Recibo retornado
                string strRecibo = string.Empty;

                //-->Verifica se a classificação foi feita de forma Sincrona ou 
                // Assincrona e com base nesta, interpreta o resultado

                //-->Tenta interpretar os retornos do WebService, classificado com Assincrono *************************
                if (!sincrono)
                {
                    //-->Carrega para a classe XML, o retorno do WebService
                    XmlDocument xmlRetorno = new XmlDocument();
                    // XmlDocument drops insignificant whitespace by default, which keeps the fixed
                    // LastChild/FirstChild path below pointing at elements rather than text nodes.
                    xmlRetorno.LoadXml(soapResult);

                    //-->Busca a cStat do retorno
                    XmlNode retornoCstatAssinc = xmlRetorno.LastChild.LastChild.FirstChild.FirstChild;

                    // Path is Envelope, Body, result wrapper, then the retEnviNFe element whose
                    // children are read here; a reply with another element order or a SOAP fault
                    // would land on a different node.
                    foreach (XmlNode node in retornoCstatAssinc.ChildNodes)
                    {
                        if (node.Name == "cStat")
                            cStatRetorno = node.InnerText;
                        else if (node.Name == "xMotivo")
                            xMotivo = node.InnerText;
                        else if (node.Name == "dhRecbto")
                            dhRecbto = node.InnerText;
                        else if (node.Name == "infRec")
                        {
                            // Only the first nRec inside infRec is kept.
                            foreach (XmlNode node2 in node.ChildNodes)
                            {
                                if (node2.Name != "nRec")
                                    continue;

                                // The "Recibo=" prefix lets callers tell a pending batch (receipt
                                // to query later) apart from a final status message.
                                strRecibo = "Recibo=" + node2.InnerText;//Foi retornado um número de Recibo
                                break;
                            }
                        }
                    }
                }
                //-->Tenta interpretar os retornos do WebService, classificado com Sincrono *************************
                else
                {
                    //-->Carrega para a classe XML, o retorno do WebService
                    XmlDocument xmlRetorno = new XmlDocument();
                    xmlRetorno.LoadXml(soapResult);

                    //-->Busca a cStat do retorno
                    XmlNode retornoCstatAssinc = xmlRetorno.LastChild.LastChild.FirstChild.FirstChild;

                    // In synchronous mode the batch-level cStat and xMotivo are read first and
                    // then overwritten by the ones inside protNFe, so the document's own result
                    // wins when both exist.
                    foreach (XmlNode node in retornoCstatAssinc.ChildNodes)
                    {

                        if (node.Name == "cStat")
                            cStatRetorno = node.InnerText;
                        else if (node.Name == "xMotivo")
                            xMotivo = node.InnerText;
                        else if (node.Name == "dhRecbto")
                            dhRecbto = node.InnerText;
                        else if (node.Name == "protNFe")
                        {
                            // protNFe's first child is infProt, which holds the per-document
                            // status fields.
                            foreach (XmlNode node2 in node.FirstChild.ChildNodes)
                            {
                                if (node2.Name == "cStat")
                                    cStatRetorno = node2.InnerText;
                                else if (node2.Name == "xMotivo")
                                    xMotivo = node2.InnerText;
                                else if (node2.Name == "dhRecbto")
                                    dhRecbto = node2.InnerText;
                            }
                        }
                    }
                }


                //-->Verifica que o retorno tem um recebo do lote, ou seja, o lote foi classficado
                //como assincrono ***
                if (!string.IsNullOrEmpty(strRecibo)) //Trecho --> strRecibo = "Recibo=" + node2.InnerText;//Foi retornado um número de Recibo
                    return strRecibo; // Retornar recibo ***


                //--> Verifica se a de fato exite retorno do WebService / Controle que retorno do WebService
                string[] dhRec = dhRecbto.Split('T');
                #endregion

                #region Parece que-> Retorno

                // Turns "2019-03-05T10:20:30-03:00" into "05/03/2019 às 10:20:30-03:00". When
                // dhRecbto is empty or has no "T" or date parts, indexing throws, the catch
                // swallows it and the original text (possibly empty) is kept.
                try
                {
                    string[] dRec = dhRec[0].Split('-');
                    dhRecbto = $"{dRec[2]}/{dRec[1]}/{dRec[0]} às {dhRec[1]}";
                }
                catch { }

                //-->Retornar o RESULTADO do WebService
                return xMotivo.Replace("'", "\"") + " (Cod: " + cStatRetorno + ") em " + dhRecbto;
                #endregion
            }
            catch (Exception e)
            {
                // Connection, HTTP and parsing errors all end here with the same prefix, so the
                // text does not tell which step failed.
                return "Erro de conexão com o servidor da SEFAZ. O servidor recusou a conexão: " + e.Message;
            }
        }

        /// <summary>
        /// Consulta Status de Processamento de Lotes de NFe
        /// </summary>
        /// <param name="numRecibo">Número do Recibo</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string ConsultaStatusLoteNFe(string numRecibo, ModeloDocumentoFiscal modelo)
        {
            // Returns the raw SOAP reply unparsed; interpreting the protocol is left to the
            // caller.
            try
            {
                var versao = config.Versao;


                string Nfenamespace = string.Empty;
                if (versao != "4.00")
                    Nfenamespace = GetNamespaceDados(config.WsRetornoRecepcaoLote);
                else
                    Nfenamespace = NovoGetNamespaceDados(config.WsRetornoRecepcaoLote);

                StringBuilder envelope = new StringBuilder();
                // The version attribute is concatenated into the format string, so a version
                // containing braces would break AppendFormat.
                envelope.AppendFormat("<consReciNFe versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
                envelope.AppendFormat("<tpAmb>{0}</tpAmb>", config.AmbienteEmissao);
                envelope.AppendFormat("<nRec>{0}</nRec>", numRecibo);
                envelope.Append("</consReciNFe>");

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                      | SecurityProtocolType.Tls11
                                                      | SecurityProtocolType.Tls12;


                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.WsRetornoRecepcaoLote);
                //1º (Primeiro) Passo para comunicação com o webservice da Sefaz
                if (config.CodigoUF == "26" && !config.WsRecepcaoLote.Contains("sefazvirtual.rs"))
                {
                    if (config.Versao == "3.10")
                        webRequest.Headers.Add("SOAPAction", "/nfeRetAutorizacaoLote");
                    else if (config.Versao == "4.00")
                        webRequest.Headers.Add("SOAPAction", "/NFeRetAutorizacao4");
                }

                // This overload takes the envelope version from config.Versao, so the header and
                // body layout follow the configured version.
                sendRequisition(webRequest, GeraSoapEnvelope(Nfenamespace, envelope.ToString().Trim(), true));

                // getSoapResponse also stores the reply in lastResponseFromServer.
                return getSoapResponse(webRequest);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Efetua a consulta de NFe de acordo com a chave passada via parametro
        /// </summary>
        /// <param name="ID_NFe">Chave da NFe</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string ConsultaStatusNFe(string ID_NFe, ModeloDocumentoFiscal tipoDocumento)
        {
            try
            {
                var Nfenamespace = string.Empty;

                if (config.Versao != "4.00")
                    Nfenamespace = GetNamespaceDados(config.WsConsultaNFe);
                else
                    Nfenamespace = NovoGetNamespaceDados(config.WsConsultaNFe);

                string versao = config.Versao;
                // For layout 2.00 the status query is sent with version 2.01, both in consSitNFe
                // and in the SOAP header.
                if (versao.Equals("2.00"))
                    versao = "2.01";

                StringBuilder envelope = new StringBuilder();
                envelope.AppendFormat("<consSitNFe versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">");

                envelope.AppendFormat("<tpAmb>{0}</tpAmb>", config.AmbienteEmissao);
                envelope.Append("<xServ>CONSULTAR</xServ>");
                envelope.AppendFormat("<chNFe>{0}</chNFe>", ID_NFe);
                envelope.Append("</consSitNFe>");

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                        | SecurityProtocolType.Tls11
                                                        | SecurityProtocolType.Tls12;

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.WsConsultaNFe);

                //1º (Primeiro) Passo para comunicação com o webservice da Sefaz
                if (config.CodigoUF == "26" && !config.WsRecepcaoLote.Contains("sefazvirtual.rs"))
                {
                    if (config.Versao == "3.10")
                        webRequest.Headers.Add("SOAPAction", "/nfeConsultaNF2");
                    else if (config.Versao == "4.00")
                        webRequest.Headers.Add("SOAPAction", "/NFeConsultaProtocolo4");
                }

                // The adjusted versao is passed so that the 2.00 case builds the envelope as 2.01.
                sendRequisition(webRequest, GeraSoapEnvelope(Nfenamespace, versao, envelope.ToString().Trim(), true));

                var soapResult = getSoapResponse(webRequest);

                lastResponseFromServer = soapResult;

                return soapResult;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Efetua a consulta de Status do Serviço da NFe
        /// </summary>
        public string ConsultaStatusServico()
        {
            try
            {
                var Nfenamespace = string.Empty;

                if (config.Versao != "4.00")
                    Nfenamespace = GetNamespaceDados(config.WsStatusServico);
                else
                    Nfenamespace = NovoGetNamespaceDados(config.WsStatusServico);

                var versao = config.Versao;

                StringBuilder envelope = new StringBuilder();
                envelope.AppendFormat("<consStatServ xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + versao + "\">");
                envelope.AppendFormat("<tpAmb>{0}</tpAmb>", config.AmbienteEmissao);
                envelope.AppendFormat("<cUF>{0}</cUF>", config.CodigoUF);
                envelope.Append("<xServ>STATUS</xServ>");
                envelope.Append("</consStatServ>");

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls12;

                //Cria objeto de solicitação do serviço
                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(config.WsStatusServico);

                // For state 31 the namespace derived from a URL containing "NfeStatus2" is renamed
                // to NfeStatusServico2 before sending.
                if (config.CodigoUF == "31" && Nfenamespace.Contains("/NfeStatus2"))
                    Nfenamespace = Nfenamespace.Replace("/NfeStatus2", "/NfeStatusServico2");

                //1º (Primeiro) Passo para comunicação com o webservice da Sefaz
                if (config.CodigoUF == "26" && !config.WsRecepcaoLote.Contains("sefazvirtual.rs"))
                {
                    if (config.Versao == "3.10")
                        webRequest.Headers.Add("SOAPAction", "/nfeStatusServicoNF2");
                    else if (config.Versao == "4.00")
                        webRequest.Headers.Add("SOAPAction", "/NFeStatusServico4");
                }

                //Envia a requisição ao servidor
                sendRequisition(webRequest, GeraSoapEnvelope(Nfenamespace, envelope.ToString().Trim(), true));

                // Obtem a resposta da requisição
                var soapResult = getSoapResponse(webRequest);

                //Carrega string para o XMLDocument
                XmlDocument retorno = new XmlDocument();
                retorno.LoadXml(soapResult);
                // Envelope, Body, then the result wrapper; its first child (retConsStatServ) is
                // read in the loop below.
                XmlNode retornoStatus = retorno.LastChild.LastChild.FirstChild;
                string cStat = string.Empty, xMotivo = string.Empty, dhRecbto = string.Empty;

                // Stops at dhRecbto, so it must come after cStat and xMotivo in the reply or those
                // stay empty.
                foreach (XmlNode node in retornoStatus.FirstChild.ChildNodes)
                {
                    if (node.Name == "cStat")
                        cStat = node.InnerText;
                    else if (node.Name == "xMotivo")
                        xMotivo = node.InnerText;
                    else if (node.Name == "dhRecbto")
                    {
                        dhRecbto = node.InnerText;
                        break;
                    }
                }
                // Unlike the batch methods there is no catch here: a missing or malformed dhRecbto
                // throws and ends in the catch below.
                string[] dhRec = dhRecbto.Split('T');
                string[] dRec = dhRec[0].Split('-');
                // Example: "2019-03-05T10:20:30-03:00" becomes "05/03/2019 às 10:20:30-03:00".
                dhRecbto = string.Format("{0}/{1}/{2} às {3}", dRec[2], dRec[1], dRec[0], dhRec[1]);

                return xMotivo + " (Cod: " + cStat + ") em " + dhRecbto;
            }
            catch (Exception ex)
            {
                // Only the message and stack trace text survive; the exception type and inner
                // exception are lost.
                throw new Exception(ex.Message + "\\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Envia um evento da NFe
        /// </summary>
        /// <param name="consulta">Envelope do evento da NFe</param>
        /// <param name="lote">número do lote</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string RecepcaoEventoNFe(string consulta, int lote)
        {
            var Nfenamespace = string.Empty;

            if (config.Versao != "4.00")
                Nfenamespace = GetNamespaceDados(config.WsRecepcaoEvento);
            else
                Nfenamespace = NovoGetNamespaceDados(config.WsRecepcaoEvento);

            var versao = config.Versao;
            // Events have their own layout: for 2.00 and 3.10 the envelope and header go out as
            // version 1.00, while 4.00 is kept.
            if (versao.Equals("2.00"))
                versao = "1.00";
            if (versao.Equals("3.10"))
                versao = "1.00";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.WsRecepcaoEvento);

            //1º (Primeiro) Passo para comunicação com o webservice da Sefaz
            if (config.CodigoUF == "26" && !config.WsRecepcaoLote.Contains("sefazvirtual.rs"))
            {
                if (config.Versao == "3.10")
                    webRequest.Headers.Add("SOAPAction", "/nfeRecepcaoEvento");
                else if (config.Versao == "4.00")
                    webRequest.Headers.Add("SOAPAction", "/NFeRecepcaoEvento4");
            }

            // The event XML is sent as given; the lote argument is not used in the request.
            sendRequisition(webRequest, GeraSoapEnvelope(Nfenamespace, versao, consulta, true));
            // Obtem a resposta da requisição
            var soapResult = getSoapResponse(webRequest);

            //Carrega string para o XMLDocument
            XmlDocument retorno = new XmlDocument();
            retorno.LoadXml(soapResult);
            // Path is Envelope, Body, result wrapper, retEnvEvento; its direct children are read
            // below.
            XmlNode retornoStatus = retorno.LastChild.LastChild.FirstChild.FirstChild;
            string cStat = string.Empty, xMotivo = string.Empty, chave = string.Empty,
                   cStat_evento = string.Empty, xMotivo_evento = string.Empty;

            foreach (XmlNode node in retornoStatus.ChildNodes)
            {
                if (node.Name == "cStat")
                    cStat = node.InnerText;
                else if (node.Name == "xMotivo")
                    xMotivo = node.InnerText;
                else if (node.Name == "retEvento")
                {
                    // Each retEvento's children (infEvento) are scanned; with several events only
                    // the last one's values remain.
                    foreach (XmlNode node2 in node.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                            if (node3.Name == "cStat")
                                cStat_evento = node3.InnerText;
                            else if (node3.Name == "xMotivo")
                                xMotivo_evento = node3.InnerText;
                            else if (node3.Name == "chNFe")
                                chave = node3.InnerText;
                    }
                }
            }

            // The "\\n" is a literal backslash and n in the text, not a line break.
            return xMotivo + " (Cod: " + cStat + ") \\n NFe : " + chave + " " + xMotivo_evento + " (Cod Evento: " + cStat_evento + ")";
        }

        /// <summary>
        /// Sends a download request for documents; the reply is returned raw.
        /// </summary>
        public string DownloadXMLNFe(string consulta)
        {
            var urlWS = "https://www.nfe.fazenda.gov.br/NfeDownloadNF/NfeDownloadNF.asmx";

            // The namespace comes from the fixed national download URL, always through the
            // word-list rule.
            var Nfenamespace = GetNamespaceDados(urlWS);

            var versao = config.Versao;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(urlWS);
            // The SOAPAction header is set unconditionally here, unlike the other NFe calls.
            webRequest.Headers.Add("SOAPAction", "/nfeDownloadNF");

            sendRequisition(webRequest, GeraSoapEnvelope(Nfenamespace, versao, consulta, true));

            var soapResult = getSoapResponse(webRequest);
            return soapResult;
        }

        /// <summary>
        /// Inutiliza a numeração da NFe em base nos número sequencial
        /// </summary>
        /// <param name="xml">Xml de inutilização</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string InutilizacaoLoteNFe(string xml)
        {
            var Nfenamespace = string.Empty;
            // Same namespace rule as the other NFe services: layout 4.00 uses the URL suffix or
            // file name as written.
            if (config.Versao != "4.00")
                Nfenamespace = GetNamespaceDados(config.WsInutilizacao);
            else
                Nfenamespace = NovoGetNamespaceDados(config.WsInutilizacao);
            var versao = config.Versao;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;

            //Cria objeto de conexão com o webservice da Sefaz
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.WsInutilizacao);

            //1º (Primeiro) Passo para comunicação com o webservice da Sefaz
            if (config.CodigoUF == "26" && !config.WsRecepcaoLote.Contains("sefazvirtual.rs"))
            {
                if (config.Versao == "3.10")
                    webRequest.Headers.Add("SOAPAction", "/nfeInutilizacaoNF2");
                else if (config.Versao == "4.00")
                    webRequest.Headers.Add("SOAPAction", "/NFeInutilizacao4");
            }

            // The inutilization XML is expected already signed; it is embedded unchanged in the
            // body.
            sendRequisition(webRequest, GeraSoapEnvelope(Nfenamespace, versao, xml, true));
            // Obtem a resposta da requisição
            var soapResult = getSoapResponse(webRequest);

            //Carrega string para o XMLDocument
            XmlDocument document = new XmlDocument();
            document.LoadXml(soapResult);
            // Five levels down: Envelope, Body, result wrapper, retInutNFe, infInut; cStat and
            // xMotivo are read from infInut.
            XmlNode node1 = document.LastChild.LastChild.FirstChild.FirstChild.FirstChild;
            string cStatus = string.Empty, xMotivo = string.Empty;

            foreach (XmlNode node2 in node1.ChildNodes)
            {
                if (node2.Name == "cStat")
                    cStatus = node2.InnerText;
                else if (node2.Name == "xMotivo")
                    xMotivo = node2.InnerText;
            }

            //Retorna status / Processo de inutilização
            return xMotivo + " (Cod: " + cStatus + ")";
        }

        /// <summary>
        /// Inutiliza a numeração da NFCe em base nos número sequencial
        /// </summary>
        /// <param name="xml">Xml de inutilização</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string InutilizacaoLoteNFCe(string xml)
        {
            var Nfenamespace = string.Empty;
            // Same flow as InutilizacaoLoteNFe, using the same configured inutilization URL.
            if (config.Versao != "4.00")
                Nfenamespace = GetNamespaceDados(config.WsInutilizacao);
            else
                Nfenamespace = NovoGetNamespaceDados(config.WsInutilizacao);
            var versao = config.Versao;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;

            //Cria objeto de conexão com o webservice da Sefaz
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.WsInutilizacao);

            //1º (Primeiro) Passo para comunicação com o webservice da Sefaz
            if (config.CodigoUF == "26" && !config.WsRecepcaoLote.Contains("sefazvirtual.rs"))
            {
                if (config.Versao == "3.10")
                    webRequest.Headers.Add("SOAPAction", "/nfeInutilizacaoNF2");
                else if (config.Versao == "4.00")
                    webRequest.Headers.Add("SOAPAction", "/NFeInutilizacao4");
            }

            sendRequisition(webRequest, GeraSoapEnvelope(Nfenamespace, versao, xml, true));
            // Obtem a resposta da requisição
            var soapResult = getSoapResponse(webRequest);

            //Carrega string para o XMLDocument
            XmlDocument document = new XmlDocument();
            document.LoadXml(soapResult);
            // Reads cStat and xMotivo from infInut, five levels below the document root.
            XmlNode node1 = document.LastChild.LastChild.FirstChild.FirstChild.FirstChild;
            string cStatus = string.Empty, xMotivo = string.Empty;

            foreach (XmlNode node2 in node1.ChildNodes)
            {
                if (node2.Name == "cStat")
                    cStatus = node2.InnerText;
                else if (node2.Name == "xMotivo")
                    xMotivo = node2.InnerText;
            }

            //Retorna status / Processo de inutilização
            return xMotivo + " (Cod: " + cStatus + ")";
        }

        #endregion Métodos Públicos

        #region Métodos Privados

        /// <summary>
        /// Recupera o namespace do serviço de aordo com a Url
        /// </summary>
        /// <param name="url">Url passada parâmetrizada no config</param>
        /// <returns>namespace baseado na URL</returns>
        private string GetNamespaceDados(string url)
        {
            // Builds the namespace from the last URL segment by restoring the casing of known
            // words.
            string namespace_dados = "http://www.portalfiscal.inf.br/nfe/wsdl/";
            string[] temp = url.Split('/');
            // Keeps only the last path segment, e.g. ".../ws/NfeStatus2.asmx?wsdl" gives
            // "NfeStatus2.asmx?wsdl".
            url = temp[temp.Count() - 1];
            // Removes ".asmx" and any query, leaving "NfeStatus2".
            url = url.Replace(".asmx", string.Empty).Split('?')[0];

            Dictionary<string, string> urlList = new Dictionary<string, string>();
            // Keys are applied in insertion order and case-sensitively to the lowercased name:
            // "nfestatus2" becomes "NfeStatus2", "nferetautorizacao" becomes "NfeRetAutorizacao".
            // "cadastro" runs before "cad" so that the already capitalised "Cadastro" is not
            // matched again by "cad".
            urlList.Add("nfe", "Nfe");
            urlList.Add("status", "Status");
            urlList.Add("cadastro", "Cadastro");
            urlList.Add("cad", "Cad");
            urlList.Add("servico", "Servico");
            urlList.Add("recepcao", "Recepcao");
            urlList.Add("autorizacao", "Autorizacao");
            urlList.Add("ret", "Ret");
            urlList.Add("evento", "Evento");
            urlList.Add("consulta", "Consulta");
            urlList.Add("inutilizacao", "Inutilizacao");
            urlList.Add("downloadnf", "DownloadNF");
            // Words not in the list stay lowercase in the result.
            var urlAsmx = url.ToLower();
            foreach (var item in urlList)
                urlAsmx = Regex.Replace(urlAsmx, item.Key, item.Value);

            return namespace_dados + urlAsmx;
        }

        /// <summary>
        /// Recupera o namespace do serviço de aordo com a Url para o layout 4.00
        /// </summary>
        /// <param name="url">Url passada parâmetrizada no config</param>
        /// <returns>namespace baseado na URL</returns>
        private string NovoGetNamespaceDados(string url)
        {
            string namespace_dados = "http://www.portalfiscal.inf.br/nfe/wsdl/";
            string[] temp = url.Split('/');
            // servico is cleaned below; ultimoSegmento keeps the raw segment to read the query
            // part.
            string servico = temp[temp.Count() - 1];
            string ultimoSegmento = temp[temp.Count() - 1];
            // ".../NFeAutorizacao4.asmx" gives "NFeAutorizacao4" with its casing kept.
            servico = servico.Replace(".asmx", string.Empty).Split('?')[0];
            string[] partesSegmento = ultimoSegmento.Split('?');
            // When the last segment has exactly one "?", the text after it becomes the namespace
            // suffix instead, e.g. "Servico.asmx?NFeAutorizacao4" gives "NFeAutorizacao4".
            if (partesSegmento.Length == 2)
                servico = partesSegmento[1];
            return namespace_dados + servico;
        }

        /// <summary>
        /// Recupera a resposta de uma requisição web
        /// </summary>
        /// <param name="webRequest">Objeto da requisição</param>
        /// <returns>Xml a resposta da requisição</returns>
        private string getSoapResponse(HttpWebRequest webRequest)
        {
            string soapResult;
            // GetResponse throws WebException for HTTP error statuses, so a SOAP fault sent with
            // status 500 never reaches the reader.
            using (WebResponse webResponse = webRequest.GetResponse())
            {
                using (StreamReader rd = new StreamReader(webResponse.GetResponseStream()))
                {
                    soapResult = rd.ReadToEnd();
                }
            }
            // Every call that reads a reply passes here, so lastResponseFromServer always holds
            // the raw text of the last reply received.
            lastResponseFromServer = soapResult;
            return soapResult;
        }

        /// <summary>
        /// Envia a requisição a partir de um envelope xml
        /// </summary>
        /// <param name="req">Objeto da requisição</param>
        /// <param name="soapXML">xml a ser enviado</param>
        private void sendRequisition(HttpWebRequest req, string soapXML)
        {
            try
            {
                // Host is set from the URI, so redirects or proxies do not change the header
                // value.
                req.Host = req.RequestUri.Host;

                // SOAP 1.2 content type; servers expecting SOAP 1.1 text/xml would reject it.
                req.ContentType = "application/soap+xml; charset=utf-8";
                req.Method = "POST";
                req.KeepAlive = true;
                req.AllowAutoRedirect = true;
                // Timeout is in milliseconds: 60 s for connecting and receiving the response.
                req.Timeout = 60000;
                // The handler is added to this request only and accepts the server certificate
                // just when the chain and name checks report no error.
                req.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                // ContentLength must be set before GetRequestStream and match the bytes written;
                // StreamWriter's default UTF-8 without BOM writes exactly this count.
                req.ContentLength = Encoding.UTF8.GetByteCount(soapXML);
                foreach (X509Certificate obj in req.ClientCertificates)
                    req.ClientCertificates.Remove(obj);

                // The client certificate is needed for the mutual TLS handshake required by the
                // services.
                req.ClientCertificates.Add(certificado);

                // Disposing the writer closes the request stream, which completes the upload
                // before GetResponse is called.
                using (StreamWriter streamWriter = new StreamWriter(req.GetRequestStream()))
                {
                    streamWriter.Write(soapXML);
                    streamWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Gera Cabeçalho da mensagem
        /// </summary>
        /// <param name="urlRef">Url do webserver</param>
        /// <param name="versao">Versão do envelope</param>
        /// <param name="EhNFe">Informa se a consulta será de NFe ou CTe </param>
        /// <returns></returns>
        private string GeraSoapHead(string urlRef, string versao, bool EhNFe)
        {
            string head = string.Empty;
            // Layout 4.00 sends no SOAP header; the version travels only in the body XML.
            if (versao != "4.00")
            {
                head = "<soap:Header>";
                if (EhNFe)
                    head += "<nfeCabecMsg xmlns=\"" + urlRef + "\">";
                else
                    head += "<cteCabecMsg  xmlns=\"" + urlRef + "\">";

                // cUF and versaoDados identify the state and the layout the body follows.
                head += string.Format("<cUF>{0}</cUF>", config.CodigoUF);
                head += string.Format("<versaoDados>{0}</versaoDados>", versao);
                if (EhNFe)
                    head += "</nfeCabecMsg>";
                else
                    head += "</cteCabecMsg>";
                head += "</soap:Header>";
            }
            return head;
        }

        /// <summary>
        /// Gera o envelope da NFe ou do CTe
        /// </summary>
        /// <param name="namespaceDados">Namespace do serviço</param>
        /// <param name="xmlDadosEnvio">Xml em si para ser enviado</param>
        /// <param name="EhNFe">Informa se a consulta será da NFe ou CTe</param>
        /// <returns></returns>
        private string GeraSoapEnvelope(string namespaceDados, string xmlDadosEnvio, bool EhNFe)
        {
            var versao = config.Versao;
            return GeraSoapEnvelope(namespaceDados, versao, xmlDadosEnvio, EhNFe);
        }

        /// <summary>
        /// Gera o envelope da NFe ou do CTe
        /// </summary>
        /// <param name="namespaceDados">Namespace do serviço</param>
        /// <param name="versaoDados">Versão do envelope a ser gerado</param>
        /// <param name="xmlDadosEnvio">Xml em si para ser enviado</param>
        /// <param name="EhNFe">Informa se a consulta será da NFe ou CTe</param>
        /// <returns></returns>
        private string GeraSoapEnvelope(string namespaceDados, string versaoDados, string xmlDadosEnvio, bool EhNFe)
        {
            StringBuilder envelope = new StringBuilder();
            // Layout 4.00 uses the soap12 prefix and no header; older layouts use the soap prefix
            // with nfeCabecMsg or cteCabecMsg.
            if (versaoDados == "4.00")
            {
                //Monta o xml para envio
                envelope.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                envelope.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">");
                envelope.Append("<soap12:Body>");
                if (EhNFe)
                {
                    envelope.AppendFormat("<nfeDadosMsg xmlns=\"{0}\">{1}</nfeDadosMsg>", namespaceDados, xmlDadosEnvio);
                }
                else
                {
                    envelope.AppendFormat("<cteDadosMsg xmlns=\"{0}\">{1}</cteDadosMsg>", namespaceDados, xmlDadosEnvio);
                }
                envelope.Append("</soap12:Body>");
                envelope.Append("</soap12:Envelope>");
            }
            else
            {
                envelope.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?>");
                envelope.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                // The generated header is used as a format string; it only works while the header
                // text contains no braces.
                envelope.AppendFormat(GeraSoapHead(namespaceDados, versaoDados, EhNFe));
                envelope.Append("<soap:Body>");

                if (EhNFe)
                    envelope.AppendFormat("<nfeDadosMsg xmlns=\"{0}\">{1}</nfeDadosMsg>", namespaceDados, xmlDadosEnvio);
                else
                    envelope.AppendFormat("<cteDadosMsg xmlns=\"{0}\">{1}</cteDadosMsg>", namespaceDados, xmlDadosEnvio);

                envelope.Append("</soap:Body>");
                envelope.Append("</soap:Envelope>");
            }
            return envelope.ToString();
        }

        #region MDF-e

        #region Envia MDFe
        /// <summary>
        /// Enviar Lote de MDF-e
        /// </summary>
        /// <param name="mdfeXML">XML do MDF-e a ser transmitido.</param>
        /// <param name="lote">Número do Lote.</param>
        /// <returns>Retorno da mensagem da SEFAZ</returns>
        public string EnviaMDFe(string mdfeXML, int lote)
        {
            // As in EnviaNFe, every failure is returned as a message string instead of thrown.
            try
            {
                string namespace_dados = string.Empty;

                namespace_dados = GetNamespaceDados_MDfe(config.wsRecepcaoLoteMDFe);

                StringBuilder envelope = new StringBuilder();
                // MDF-e batches are always read as asynchronous; no indSinc element is sent.
                envelope.AppendFormat("<enviMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"{0}\" >", config.Versao);
                envelope.AppendFormat("<idLote>{0}</idLote>", lote);

                // Only the exact lowercase "utf-8" declaration is removed from the embedded
                // document.
                envelope.Append(mdfeXML.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty));

                envelope.Append("</enviMDFe>");

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls12;
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.wsRecepcaoLoteMDFe);

                sendRequisition(webRequest, GeraSoapEnvelope_MDFe(namespace_dados, config.Versao, envelope.ToString().Trim()));
                //Obtem a resposta da requisição

                string soapResult = getSoapResponse(webRequest);

                lastResponseFromServer = soapResult;

                //Retorno do WebService
                string xMotivo = string.Empty;

                //-->Tenta interpretar os retornos do WebService, classificado com Assincrono ***************************************************
                string cStatRetorno = string.Empty;
                string strRecibo = string.Empty;
                string dhRecbto = string.Empty;
                XmlDocument xmlRetorno = new XmlDocument();

                xmlRetorno.LoadXml(soapResult);
                // Envelope, Body, result wrapper, retEnviMDFe; its children are read below.
                XmlNode retornoCstatAssinc = xmlRetorno.LastChild.LastChild.FirstChild.FirstChild;

                foreach (XmlNode node in retornoCstatAssinc.ChildNodes)
                {
                    if (node.Name == "cStat")
                        cStatRetorno = node.InnerText;
                    else if (node.Name == "xMotivo")
                        xMotivo = node.InnerText;
                    else if (node.Name == "dhRecbto")
                        dhRecbto = node.InnerText;
                    else if (node.Name == "infRec")
                    {
                        foreach (XmlNode node2 in node.ChildNodes)
                        {
                            if (node2.Name == "nRec")
                            {
                                strRecibo = "Recibo=" + node2.InnerText;
                                break;
                            }
                        }
                    }
                }


                //--> Verifica que o retorno tem um recebo do lote, ou seja, o lote foi classficado
                //como assincrono ***
                if (!string.IsNullOrEmpty(strRecibo)) return strRecibo; // Retornar recibo ***

                //--> Verifica se a de fato exite retorno do WebService / Controle que retorno do WebService
                string[] dhRec = dhRecbto.Split('T');

                // Same date reformatting as EnviaNFe; an empty or malformed dhRecbto is kept as it
                // came.
                try
                {
                    string[] dRec = dhRec[0].Split('-');
                    dhRecbto = $"{dRec[2]}/{dRec[1]}/{dRec[0]} às {dhRec[1]}";
                }
                catch { }

                //-->Retornar o RESULTADO do WebService
                return xMotivo.Replace("'", "\"") + " (Cod: " + cStatRetorno + ") em " + dhRecbto;
            }
            catch (Exception e)
            {
                return "Erro de conexão com o servidor da SEFAZ. O servidor recusou a conexão: " + e.Message;
            }
        }

        /// <summary>
        /// Consulta Status de Processamento de Lotes de MDFe
        /// </summary>
        /// <param name="numRecibo">Número do Recibo</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string ConsultaStatusLoteMDFe(string numRecibo)
        {
            try
            {
                string namespace_dados = string.Empty;
                // MDF-e uses the URL suffix or file name rule under the mdfe namespace.
                namespace_dados = GetNamespaceDados_MDfe(config.wsRetornoRecepcaoLoteMDFe);

                StringBuilder envelope = new StringBuilder();
                envelope.AppendFormat("<consReciMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + config.Versao + "\">");
                envelope.AppendFormat("<tpAmb>{0}</tpAmb>", config.AmbienteEmissao);
                envelope.AppendFormat("<nRec>{0}</nRec>", numRecibo);
                envelope.Append("</consReciMDFe>");

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls12;
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.wsRetornoRecepcaoLoteMDFe);

                sendRequisition(webRequest, GeraSoapEnvelope_MDFe(namespace_dados, config.Versao, envelope.ToString().Trim()));

                // Raw reply returned; also stored in lastResponseFromServer.
                return getSoapResponse(webRequest);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Efetua a consulta de MDFe de acordo com a chave passada via parametro
        /// </summary>
        /// <param name="ID_NFe">Chave do MDFe</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string ConsultaStatusMDFe(string ID_NFe)
        {
            try
            {
                var namespace_dados = GetNamespaceDados_MDfe(config.wsConsultaMDFe);

                StringBuilder envelope = new StringBuilder();
                envelope.AppendFormat("<consSitMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + config.Versao + "\" >");
                envelope.AppendFormat("<tpAmb>{0}</tpAmb>", config.AmbienteEmissao);
                envelope.Append("<xServ>CONSULTAR</xServ>");
                envelope.AppendFormat("<chMDFe>{0}</chMDFe>", ID_NFe);
                envelope.Append("</consSitMDFe>");

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls12;
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.wsConsultaMDFe);

                sendRequisition(webRequest, GeraSoapEnvelope_MDFe(namespace_dados, config.Versao, envelope.ToString().Trim()));
                var soapResult = getSoapResponse(webRequest);

                lastResponseFromServer = soapResult;
                return soapResult;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Envia um evento de MDFe
        /// </summary>
        /// <param name="consulta">Envelope do evento do MDFe</param>
        /// <param name="lote">número do lote</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string RecepcaoEventoMDFe(string consulta, int lote)
        {
            var namespace_dados = GetNamespaceDados_MDfe(config.wsRecepcaoEventoMDFe);

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.wsRecepcaoEventoMDFe);

            // The lote argument is not used; the event XML goes as given.
            sendRequisition(webRequest, GeraSoapEnvelope_MDFe(namespace_dados, config.Versao, consulta));

            // Obtem a resposta da requisição
            var soapResult = getSoapResponse(webRequest);

            //Carrega string para o XMLDocument
            XmlDocument retorno = new XmlDocument();
            retorno.LoadXml(soapResult);
            // The loop below goes one level deeper (FirstChild) than the NFe event, reading
            // retEventoMDFe's children.
            XmlNode retornoStatus = retorno.LastChild.LastChild.FirstChild.FirstChild;
            string cStat = string.Empty, xMotivo = string.Empty, chave = string.Empty,
                   cStat_evento = string.Empty, xMotivo_evento = string.Empty;

            foreach (XmlNode node in retornoStatus.FirstChild.ChildNodes)
            {
                if (node.Name == "cStat")
                    cStat = node.InnerText;
                else if (node.Name == "xMotivo")
                    xMotivo = node.InnerText;
                else if (node.Name == "retEventoMDFe")
                {
                    foreach (XmlNode node2 in node.ChildNodes)
                    {
                        foreach (XmlNode node3 in node2.ChildNodes)
                            if (node3.Name == "cStat")
                                cStat_evento = node3.InnerText;
                            else if (node3.Name == "xMotivo")
                                xMotivo_evento = node3.InnerText;
                            else if (node3.Name == "chMDFe")
                                chave = node3.InnerText;
                    }
                }
            }

            // "\\n" is a literal backslash and n in the text.
            return xMotivo + " (Cod: " + cStat + ") \\n MDFe : " + chave + " " + xMotivo_evento + " (Cod Evento: " + cStat_evento + ")";
        }
        #endregion

        /// <summary>
        /// Recupera o namespace do serviço de aordo com a Url
        /// </summary>
        /// <param name="url">Url passada parâmetrizada no config</param>
        /// <returns>namespace baseado na URL</returns>
        private string GetNamespaceDados_MDfe(string url)
        {
            // Same rule as NovoGetNamespaceDados but under the mdfe wsdl base.
            string namespace_dados = "http://www.portalfiscal.inf.br/mdfe/wsdl/";
            string[] temp = url.Split('/');
            string servico = temp[temp.Count() - 1];
            string ultimoSegmento = temp[temp.Count() - 1];
            servico = servico.Replace(".asmx", string.Empty).Split('?')[0];
            string[] partesSegmento = ultimoSegmento.Split('?');
            // Exactly one "?" makes the query text the suffix, e.g. "Servico.asmx?MDFeRecepcao"
            // gives "MDFeRecepcao".
            if (partesSegmento.Length == 2)
                servico = partesSegmento[1];
            return namespace_dados + servico;
        }

        /// <summary>
        /// Gera o envelope do MDFe
        /// </summary>
        /// <param name="namespaceDados">Namespace do MDFe</param>
        /// <param name="versaoDados">Versão do envelope a ser gerado</param>
        /// <param name="xmlDadosEnvio">Xml em si para ser enviado</param>
        /// <returns></returns>
        private string GeraSoapEnvelope_MDFe(string namespaceDados, string versaoDados, string xmlDadosEnvio)
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?>");
            envelope.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\" >");
            // Unlike NFe 4.00, MDF-e always carries a header with cUF and versaoDados.
            envelope.AppendFormat(GeraSoapHead_MDFe(namespaceDados, versaoDados));
            envelope.Append("<soap12:Body>");
            envelope.AppendFormat("<mdfeDadosMsg xmlns=\"{0}\">{1}</mdfeDadosMsg>", namespaceDados, xmlDadosEnvio);
            envelope.Append("</soap12:Body>");
            envelope.Append("</soap12:Envelope>");
            var xml = envelope.ToString();
            return xml;
        }

        /// <summary>
        /// Gera Cabeçalho da mensagem do MDFe
        /// </summary>
        /// <param name="urlRef">Url do webserver</param>
        /// <param name="versao">Versão do envelope</param>
        /// <returns></returns>
        private string GeraSoapHead_MDFe(string urlRef, string versao)
        {
            string head = string.Empty;

            head = "<soap12:Header>";
            head += "<mdfeCabecMsg  xmlns=\"" + urlRef + "\">";
            head += string.Format("<cUF>{0}</cUF>", config.CodigoUF);
            head += string.Format("<versaoDados>{0}</versaoDados>", versao);
            head += "</mdfeCabecMsg>";
            head += "</soap12:Header>";
            return head;
        }

        #endregion

        #region CT-e

        /// <summary>
        /// Enviar Lote de CT-e
        /// </summary>
        /// <param name="XML">XML do CT-e a ser transmitido.</param>
        /// <param name="debug">Se true, sempre inclui a data de recebimento no retorno</param>          
        /// <returns>Retorno da mensagem da SEFAZ</returns>
        public string EnviaCTe(string XML, bool debug, bool versao4 = true)
        {
            StringBuilder envelope = new StringBuilder();

            // CT-e 4.00 synchronous reception: the document goes in the same call and no batch
            // wrapper is built.
            var namespace_dados = "http://www.portalfiscal.inf.br/cte/wsdl/CTeRecepcaoSincV4";

            envelope.Append(XML);

            // For state 52 only TLS 1.2 is offered; since the setting is process-wide it stays so
            // for later calls until another method resets it.
            if (config.CodigoUF == "52")
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            else
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                     | SecurityProtocolType.Tls11
                                                     | SecurityProtocolType.Tls12;

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.wsRecepcaoLoteCTe);

            // Only state 51 gets a SOAPAction header for CT-e.
            if (config.CodigoUF == "51")
            {
                webRequest.Headers.Add("SOAPAction", "/CteRecepcaoCT");
            }

            // The envelope is always built as 4.00, so the body is gzip-compressed and
            // Base64-encoded; the versao4 argument is not used.
            sendRequisition(webRequest, GeraSoapEnvelopeCTe(namespace_dados, "4.00", envelope.ToString(), false));

            var soapResult = getSoapResponse(webRequest);

            lastResponseFromServer = soapResult;

            //Carrega string para o XMLDocument
            XmlDocument retorno = new XmlDocument();
            retorno.LoadXml(soapResult);
            XmlNode retornoStatus = retorno.LastChild.LastChild.FirstChild.FirstChild;
            string cStat = string.Empty, xMotivo = string.Empty, dhRecbto = string.Empty;

            string strRecibo = string.Empty;

            foreach (XmlNode node in retornoStatus.ChildNodes)
            {
                if (node.Name == "cStat")
                    cStat = node.InnerText;
                else if (node.Name == "xMotivo")
                    xMotivo = node.InnerText;
                else if (node.Name == "dhRecbto")
                    dhRecbto = node.InnerText;
                else if (node.Name == "infRec")
                {
                    foreach (XmlNode node2 in node.ChildNodes)
                    {
                        if (node2.Name == "nRec")
                        {
                            strRecibo = "Recibo=" + node2.InnerText;
                            break;
                        }
                    }
                }
            }

            // Kept as a one-element array so an empty dhRecbto skips the reformatting.
            string[] dhRec = new string[] { "" };

            if (!string.IsNullOrEmpty(dhRecbto))
            {
                dhRec = dhRecbto.Split('T');
                try
                {
                    string[] dRec = dhRec[0].Split('-');
                    dhRecbto = $"{dRec[2]}/{dRec[1]}/{dRec[0]} às {dhRec[1]}";
                }
                catch { }
            }

            // With debug the "em" suffix is always added, even when the date is empty; otherwise
            // it appears only when a date came back.
            if (debug)
                return xMotivo.Replace("'", "\"") + " (Cod: " + cStat + ") em " + dhRecbto;
            else
            {
                if (!string.IsNullOrEmpty(dhRecbto))
                    return xMotivo.Replace("'", "\"") + " (Cod: " + cStat + ") em " + dhRecbto;
                else
                    return xMotivo.Replace("'", "\"") + " (Cod: " + cStat + ")";
            }
        }





        /// <summary>
        /// Efetua a consulta de CTe de acordo com a chave passada via parametro
        /// </summary>
        /// <param name="ID_CTe">Chave do CTe</param>
        /// <returns>Retorno da mensagem da Sefaz</returns>
        public string ConsultaStatusCTe(string ID_CTe, string _ambiente, string versao = "4.00")
        {
            try
            {
                StringBuilder envelope = new StringBuilder();

                //Variável que guarda o endereço de namespace do webserver
                string namespace_dados = string.Empty;

                //Gera o envelope a ser enviado
                envelope.AppendFormat("<consSitCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"{0}\">", versao);

                // Query is sent uncompressed under the fixed CTeConsultaV4 namespace, whatever
                // versao is passed.
                namespace_dados = "http://www.portalfiscal.inf.br/cte/wsdl/CTeConsultaV4";

                // The environment comes from the argument, not from config.AmbienteEmissao.
                envelope.AppendFormat("<tpAmb>{0}</tpAmb>", _ambiente);
                envelope.Append("<xServ>CONSULTAR</xServ>");
                envelope.AppendFormat("<chCTe>{0}</chCTe>", ID_CTe);
                envelope.Append("</consSitCTe>");

                //Cria objeto de conexão como Http
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.wsConsultaCTe);

                if (config.CodigoUF == "51")
                {
                    webRequest.Headers.Add("SOAPAction", "/CteConsultaCT");
                }

                sendRequisition(webRequest, GeraSoapEnvelopeCTESemCompactacao(namespace_dados, versao, envelope.ToString().Trim(), false));

                //Armazena o retorno do webserver em uma string
                var soapResult = getSoapResponse(webRequest);

                lastResponseFromServer = soapResult;

                return soapResult;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Envia um evento do CT-e
        /// </summary>
        /// <param name="consulta">XML do evento a ser transmitido.</param>
        /// <param name="CTeEvento">Descrição do evento</param>
        /// <param name="CTeID">Chave do CT-e</param>
        /// <returns>Retorno da mensagem da SEFAZ</returns>

        public string RecepcaoEventoCTe(string consulta, string CTeEvento, string CTeID)
        {
            const String namespaceEventoCTe = "http://www.portalfiscal.inf.br/cte/wsdl/CTeRecepcaoEventoV4";
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(config.wsRecepcaoEventoCTe);

            // Uses the NFe envelope builder with EhNFe false, giving cteDadosMsg without
            // compression; line breaks are removed from the whole envelope before sending.
            sendRequisition(webRequest, GeraSoapEnvelope(namespaceEventoCTe, "4.00", consulta, false).Trim().Replace(Environment.NewLine, String.Empty));
            // Obtem a resposta da requisição
            var soapResult = getSoapResponse(webRequest);

            //Carrega string para o XMLDocument
            XmlDocument retorno = new XmlDocument();
            retorno.LoadXml(soapResult);

            // Searches by tag anywhere in the reply instead of a fixed path; only the first
            // infEvento is read.
            XmlNodeList elemLista = retorno.GetElementsByTagName("infEvento");
            lastResponseFromServer = soapResult;
            // Keeps the event XML so callers can store what was sent next to
            // lastResponseFromServer.
            xmlEnviado = consulta;
            String cStat = String.Empty, xMotivo = String.Empty, chave = String.Empty;
            if (elemLista.Count > 0)
            {
                XmlNode retornoStatus = elemLista.Item(0);
                foreach (XmlNode node in retornoStatus.ChildNodes)
                {
                    if (node.Name == "cStat")
                        cStat = node.InnerText;
                    else if (node.Name == "xMotivo")
                        xMotivo = node.InnerText;
                    else if (node.Name == "chCTe")
                        chave = node.InnerText;
                }
            }

            // The returned key is the CTeID argument; the chCTe read from the reply is not used in
            // the text.
            return xMotivo + " (Cod: " + cStat + ") \\n CTe : " + CTeID + CTeEvento;
        }

        /// <summary>
        /// Gera o envelope do CTe
        /// </summary>
        /// <param name="namespaceDados">Namespace do CTe</param>
        /// <param name="xmlDadosEnvio">Xml em si para ser enviado</param>
        /// <param name="EhNFe">Informa se a consulta será da NFe ou CTe</param>
        /// <returns></returns>
        private string GeraSoapEnvelopeCTe(string namespaceDados, string versaoDados, string xmlDadosEnvio, bool EhNFe)
        {
            StringBuilder envelope = new StringBuilder();
            if (versaoDados == "4.00")
            {
                //Monta o xml para envio
                envelope.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                envelope.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">");
                envelope.Append("<soap12:Body>");

                // CT-e 4.00 requires the body XML gzip-compressed and then Base64-encoded inside
                // cteDadosMsg.
                var bytes = Encoding.UTF8.GetBytes(xmlDadosEnvio);

                byte[] compressedBytes;

                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen true keeps the MemoryStream alive after the gzip stream is
                    // disposed; disposing it first writes the gzip trailer, so ToArray must come
                    // after this block.
                    using (var gZipStream = new GZipStream(memoryStream, CompressionLevel.Optimal, true))
                    {
                        gZipStream.Write(bytes, 0, bytes.Length);
                    }

                    compressedBytes = memoryStream.ToArray();
                }

                // Base64 grows the compressed size by about a third: 300 compressed bytes become
                // 400 characters.
                var xmlDadosEnvioCompactado = System.Convert.ToBase64String(compressedBytes);

                envelope.AppendFormat("<cteDadosMsg xmlns=\"{0}\">{1}</cteDadosMsg>", namespaceDados, xmlDadosEnvioCompactado);
                envelope.Append("</soap12:Body>");
                envelope.Append("</soap12:Envelope>");
            }
            else
            {
                envelope.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?>");
                envelope.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                envelope.AppendFormat(GeraSoapHead(namespaceDados, versaoDados, EhNFe));
                envelope.Append("<soap:Body>");

                if (EhNFe)
                    envelope.AppendFormat("<nfeDadosMsg xmlns=\"{0}\">{1}</nfeDadosMsg>", namespaceDados, xmlDadosEnvio);
                else
                    envelope.AppendFormat("<cteDadosMsg xmlns=\"{0}\">{1}</cteDadosMsg>", namespaceDados, xmlDadosEnvio);

                envelope.Append("</soap:Body>");
                envelope.Append("</soap:Envelope>");
            }
            return envelope.ToString();
        }

        /// <summary>
        /// Gera o envelope do CTe sem compactação
        /// </summary>
        /// <param name="namespaceDados">Namespace do CTe</param>
        /// <param name="xmlDadosEnvio">Xml em si para ser enviado</param>
        /// <param name="EhNFe">Informa se a consulta será da NFe ou CTe</param>
        /// <returns></returns>
        private string GeraSoapEnvelopeCTESemCompactacao(string namespaceDados, string versaoDados, string xmlDadosEnvio, bool EhNFe)
        {
            StringBuilder envelope = new StringBuilder();
            // Same layout as GeraSoapEnvelopeCTe but the body goes as plain XML; the non-4.00
            // branch also sends no header.
            if (versaoDados == "4.00")
            {
                //Monta o xml para envio
                envelope.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                envelope.Append("<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">");
                envelope.Append("<soap12:Body>");
                envelope.AppendFormat("<cteDadosMsg xmlns=\"{0}\">{1}</cteDadosMsg>", namespaceDados, xmlDadosEnvio);
                envelope.Append("</soap12:Body>");
                envelope.Append("</soap12:Envelope>");
            }
            else
            {
                envelope.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?>");
                envelope.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                envelope.Append("<soap:Body>");

                if (EhNFe)
                    envelope.AppendFormat("<nfeDadosMsg xmlns=\"{0}\">{1}</nfeDadosMsg>", namespaceDados, xmlDadosEnvio);
                else
                    envelope.AppendFormat("<cteDadosMsg xmlns=\"{0}\">{1}</cteDadosMsg>", namespaceDados, xmlDadosEnvio);

                envelope.Append("</soap:Body>");
                envelope.Append("</soap:Envelope>");
            }
            return envelope.ToString();
        }
        #endregion

        #endregion Métodos Privados
    }
}

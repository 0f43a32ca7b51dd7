/*
 * Runs status queries for electronic fiscal documents and reports the results. Pending queries for
 * a company CNPJ come from the API singleton, and each Consulta becomes a RetornoConsulta by
 * querying the WebServerComunication for NFe/NFCe, MDFe or CTe. That result is then posted back
 * through the same singleton. The class holds no state, so the Consulta object is what ties one
 * step to the next.
 */
using System;
using SyveRel.Models.NotaFiscalEletronica.Consulta;
using DFe = SyveRel.Models.NotaFiscalEletronica;
using SyveRel.Utils;
using System.Security.Cryptography.X509Certificates;

namespace SyveRel.Business
{
    public class BlConsulta
    {
        /// <summary>
        /// Recupera Consultas Pendentes por CNPJ da empresa
        /// </summary>
        /// <param name="empresaCNPJ">CNPJ da empresa</param>
        /// <returns></returns>
        public DFe.Consulta.ConsultasEmpresa GetConsultasPendentes(string empresaCNPJ)
        {
            // Any exception from the API call is logged with its message and turned into a null
            // return, so callers must check for null before using the result.
            try
            {
                return API.APIComunication.GetInstance().getConsultasAguardando(empresaCNPJ);
            }
            catch (Exception ex)
            {
                string strError = "Erro::Sincronizar::getConsultasAguardando::" + ex.Message;
                Utils.Utils.WriteLog(strError);
                return null;
            }
        }

        /// <summary>
        /// Efetua Consulta
        /// </summary>
        /// <param name="webServer">Webserver infos</param>
        /// <param name="certificado">certificado</param>
        /// <param name="consulta">consulta infos</param>
        /// <param name="modelo">modelo do documento(55,65)</param>
        /// <returns></returns>
        public DFe.Consulta.RetornoConsulta EfetuaConsulta(WebServerComunication webServer, X509Certificate2 certificado, Consulta consulta, DFe.ModeloDocumentoFiscal modelo)
        {
            // The result is seeded from the query itself and then filled with the raw XML of two
            // separate web service calls: the lot status by receipt number and the document status
            // by NFeID, both for the given model.
            DFe.Consulta.RetornoConsulta retorno = new RetornoConsulta(consulta);

            retorno.XmlConsultaLote = webServer.ConsultaStatusLoteNFe(consulta.ReciboLote, modelo);
            retorno.XmlConsultaNota = webServer.ConsultaStatusNFe(consulta.NFeID, modelo);
            return retorno;

        }

        /// <summary>
        /// Efetua Consulta MDFe
        /// </summary>
        /// <param name="webServer">Webserver infos</param>
        /// <param name="certificado">certificado</param>
        /// <param name="consulta">consulta infos</param>
        /// <returns></returns>
        public DFe.Consulta.RetornoConsulta EfetuaConsultaMDFe(WebServerComunication webServer, X509Certificate2 certificado, Consulta consulta)
        {
            DFe.Consulta.RetornoConsulta retorno = new RetornoConsulta(consulta);

            // Same two-call pattern as EfetuaConsulta, but the MDFe calls take no model argument.
            retorno.XmlConsultaLote = webServer.ConsultaStatusLoteMDFe(consulta.ReciboLote);
            retorno.XmlConsultaNota = webServer.ConsultaStatusMDFe(consulta.NFeID);
            return retorno;
        }

        public DFe.Consulta.RetornoConsulta EfetuaConsultaCTe(WebServerComunication webServer, X509Certificate2 certificado, Consulta consulta, DFe.ConfiguracaoNFE configCTe)
        {
            RetornoConsulta retorno = new RetornoConsulta(consulta);

            // CTe is queried by document only, using the environment from configCTe and the fixed
            // string 4.00; no lot query is made.
            retorno.XmlConsultaNota = webServer.ConsultaStatusCTe(consulta.NFeID, configCTe.AmbienteEmissao, "4.00");
            // Both fields end up holding the same document-status XML.
            retorno.XmlConsultaLote = retorno.XmlConsultaNota;
            return retorno;
        }

        /// <summary>
        /// Envia o retorno da consulta para o ERP
        /// </summary>
        /// <param name="consulta"></param>
        /// <param name="retorno"></param>
        /// <returns></returns>
        public bool EnviaRetornoConsulta(Consulta consulta, DFe.Consulta.RetornoConsulta retorno)
        {
            int tentativas = 0;
            bool result = false;
            // One attempt plus up to three retries, with no delay between them. Failures raise
            // tentativas 0→1, 1→2 and 2→3; the fourth failure finds it at 3, skips the continue,
            // logs once and returns false.
            while (true)
            {
                try
                {
                    API.APIComunication.GetInstance().EnviaRetornoConsulta(retorno);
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

                    // The log label follows the flags: ehMDFe false gives the NFe/NFCe text, and
                    // ehCTe is read only when ehMDFe is true.
                    if(retorno.ehMDFe == false)
                        Utils.Utils.WriteLog("Erro ao enviar Consulta de NFe/NFCe para o ERP: " + consulta.NFeID + ":" + ex.Message);
                    else
                        Utils.Utils.WriteLog(((retorno.ehCTe == true) ? "Erro ao enviar Consulta de CTe para o ERP: " : "Erro ao enviar Consulta de MDFe para o ERP: ")  + consulta.NFeID + ":" + ex.Message);
                }
                // Reached only after the final logged failure, because success breaks earlier and
                // retries continue.
                break;
            }
            return result;

        }
    }
}

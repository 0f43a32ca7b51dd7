/*
 * A plain bag of string settings for one document model: version, state code, environment, issuer
 * CNPJ, an NFCe token pair, and one web-service endpoint per operation.
 */
namespace SyveRel.Models.NotaFiscalEletronica
{
    public class ConfiguracaoNFE
    {
        /// <summary>
        /// Every value, including codes and the environment, is kept as a string, so this class
        /// checks no format or range.
        /// </summary>
        public string Versao { get; set; }
        public string CodigoUF { get; set; }
        public string NFCeToken { get; set; }
        public string NFCeCodigoToken { get; set; }
        public string CNPJEmissor { get; set; }
        public string AmbienteEmissao { get; set; }
        public string WsRecepcaoLote { get; set; }
        public string WsRetornoRecepcaoLote { get; set; }
        public string WsConsultaNFe { get; set; }
        public string WsStatusServico { get; set; }
        public string WsRecepcaoEvento { get; set; }
        public string WsInutilizacao { get; set; }
        public string WsConsultaNFCe { get; set; }
        public string WsConsultaPublicaNFCe { get; set; }
        /// <summary>
        /// MDFe and CTe endpoints follow, named ws plus operation plus model; their prefix is
        /// lowercase ws, unlike the NFe and NFCe ones above.
        /// </summary>
        public string wsRecepcaoLoteMDFe { get; set; }
        public string wsRetornoRecepcaoLoteMDFe { get; set; }
        public string wsConsultaMDFe { get; set; }
        public string wsStatusServicoMDFe { get; set; }
        public string wsRecepcaoEventoMDFe { get; set; }
        public string wsRecepcaoLoteCTe { get; set; }
        public string wsRetornoRecepcaoLoteCTe { get; set; }
        public string wsConsultaCTe { get; set; }
        public string wsStatusServicoCTe { get; set; }
        public string wsRecepcaoEventoCTe { get; set; }
        public string wsInutilizacaoCTe { get; set; }
        public string wsStatusCTe { get; set; }
    }
}

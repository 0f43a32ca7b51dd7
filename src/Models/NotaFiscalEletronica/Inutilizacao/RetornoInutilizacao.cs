/*
 * Result of one inutilização request, holding the signed XML, the send response and the XML sent.
 */
namespace SyveRel.Models.NotaFiscalEletronica.Inutilizacao
{
    public class RetornoInutilizacao
    {
        public string IdDaldaren { get; set; }
        public bool EhNFCe { get; set; }
        public string XmlAssinado { get; set; }
        public string RespostaEnvio { get; set; }
        public string XmlEnvio { get; set; }

        /// <summary>
        /// Copies IdDaldaren and EhNFCe from the request; the XML and response fields stay null
        /// until set.
        /// </summary>
        public RetornoInutilizacao(Inutilizacao inutilizacao)
        {
            IdDaldaren = inutilizacao.IdDaldaren;
            EhNFCe = inutilizacao.EhNFCe;
        }
    }
}

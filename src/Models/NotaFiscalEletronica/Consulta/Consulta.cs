/*
 * One status query for a document: its identifiers, the batch receipt and the issuer, with EhNFCe
 * set for NFCe.
 */
namespace SyveRel.Models.NotaFiscalEletronica.Consulta
{
    public class Consulta
    {
        public string IdDaldaren { get; set; }
        public string NFeID { get; set; }
        public bool EhNFCe { get; set; }
        public string ReciboLote { get; set; }
        public string CNPJEmissor { get; set; }
    }
}

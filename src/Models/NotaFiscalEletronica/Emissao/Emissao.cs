/*
 * One document to send: its XML, batch number, issuer and QR-code version, with flags for NFCe and
 * contingency.
 */
namespace SyveRel.Models.NotaFiscalEletronica.Emissao
{
    public class Emissao
    {
        public string IdDaldaren { get; set; }
        public string NFeID { get; set; }
        public bool EhNFCe { get; set; }
        public bool Contingencia { get; set; }
        public int NumeroLote { get; set; }
        public string XMLNota { get; set; }
        public string CNPJEmissor { get; set; }
        public VersaoQRCode VersaoQRCode { get; set; }
    }
}

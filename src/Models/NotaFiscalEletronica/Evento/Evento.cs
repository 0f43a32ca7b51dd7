/*
 * One event to send for a document: its type, XML, batch number and issuer, with EhNFCe set for
 * NFCe.
 */
namespace SyveRel.Models.NotaFiscalEletronica.Evento
{
    public class Evento
    {
        public string IdDaldaren { get; set; }
        public string NFeID { get; set; }
        public bool EhNFCe { get; set; }
        public int NumeroLote { get; set; }
        public string TipoEvento { get; set; }
        public string XML { get; set; }
        public string CNPJEmissor { get; set; }
    }
}

/*
 * One inutilização request: the XML to send, its issuer, and whether it is NFCe.
 */
namespace SyveRel.Models.NotaFiscalEletronica.Inutilizacao
{
    public class Inutilizacao
    {
        public string IdDaldaren { get; set; }
        public bool EhNFCe { get; set; }
        public string XML { get; set; }
        public string CNPJEmissor { get; set; }
    }
}

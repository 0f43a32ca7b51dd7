/*
 * Lists the two QR code versions, numbered 0 and 1.
 */
namespace SyveRel.Models.NotaFiscalEletronica.Emissao
{
    /// <summary>
    /// Versões do QrCode de NFe
    /// </summary>
    public enum VersaoQRCode
    {
        v1_00 = 0,
        v2_00 = 1
    }
}

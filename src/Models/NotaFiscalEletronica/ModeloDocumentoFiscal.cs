/*
 * Lists fiscal document models, each member's value being its model number.
 */
namespace SyveRel.Models.NotaFiscalEletronica
{
    /// <summary>
    /// Modelos de documento fiscal eletrônico
    /// </summary>
    public enum ModeloDocumentoFiscal
    {
        NFE = 55,
        CTE = 57,
        CTEOS = 67,
        NFCE = 65
    }
}

namespace SyveRel.Models.NotaFiscalEletronica.Emissao
{
    /// <summary>
    /// Tipo de emissão de NF-e
    /// </summary>
    public enum TipoEmissao
    {
        /// <summary>
        /// NFe-e (modelo 55)
        /// </summary>
        NFe = 0,
        /// <summary>
        /// NFC-e (modelo 65)
        /// </summary>
        NFCe = 1,
        /// <summary>
        /// MDF-e
        /// </summary>
        MDFe = 2,
        /// <summary>
        /// CT-e
        /// </summary>
        CTe = 3
    }
}

namespace SyveRel.Models.NotaFiscalEletronica.Emissao
{
    public class RetornoEmissao
    {
        public string IdDaldaren { get; set; }
        public bool Contingencia { get; set; }
        public string XmlAssinado { get; set; }
        public string RespostaEnvio { get; set; }
        public string XmlEnvioLote { get; set; }
        public string XmlConsultaLote { get; set; }
        public string XmlConsultaNota { get; set; }
        public string NumeroProtocolo { get; set; }
        public bool ehMDFe { get; set; }
        public bool ehCTE { get; set; }
        public TipoEmissao tipoEmissao { get; set; }

        /// <summary>
        /// Emissao has no MDFe or CTe flag, so the caller names the one that applies (isMDFe or
        /// isCTE); both default to false for NF-e and NFC-e. Only IdDaldaren and Contingencia come
        /// from the request, and tipoEmissao keeps its default.
        /// </summary>
        public RetornoEmissao(Emissao emissao, bool isMDFe = false, bool isCTE = false)
        {
            IdDaldaren = emissao.IdDaldaren;
            Contingencia = emissao.Contingencia;
            this.ehMDFe = isMDFe;
            this.ehCTE = isCTE;
        }
    }
}

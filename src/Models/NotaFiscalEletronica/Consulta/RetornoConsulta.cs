namespace SyveRel.Models.NotaFiscalEletronica.Consulta
{
    public class RetornoConsulta
    {
        public string IdDaldaren { get; set; }
        public string XmlConsultaLote { get; set; }
        public string XmlConsultaNota { get; set; }
        public bool ehMDFe { get; set; }
        public bool ehCTe { get; set; }

        /// <summary>
        /// Copies only IdDaldaren. The model flags stay false until set.
        /// </summary>
        public RetornoConsulta(Consulta consulta)
        {
            IdDaldaren = consulta.IdDaldaren;
        }
    }
}

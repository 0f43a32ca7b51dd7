namespace SyveRel.Models.NotaFiscalEletronica.Evento
{
    public class RetornoEvento
    {
        public string IdDaldaren { get; set; }
        public string XmlAssinado { get; set; }
        public string RespostaEnvio { get; set; }
        public string XmlEnvio { get; set; }
        public string XmlResposta { get; set; }
        public bool ehMDFe { get; set; }
        public bool ehCTe { get; set; }


        /// <summary>
        /// Copies only IdDaldaren. ehMDFe and ehCTe stay false until the caller sets them.
        /// </summary>
        public RetornoEvento(Evento evento)
        {
            IdDaldaren = evento.IdDaldaren;
        }
    }
}

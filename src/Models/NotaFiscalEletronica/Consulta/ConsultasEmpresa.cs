/*
 * Groups one company's pending queries by model. NFe and NFCe items share Consultas and carry
 * EhNFCe, while MDFe and CTe have their own lists. Each model has one configuration and a
 * configuration list. With no constructor, every member stays null until assigned.
 */
using SyveRel.Models.NotaFiscalEletronica.Consulta;
using System.Collections.Generic;

namespace SyveRel.Models.NotaFiscalEletronica.Consulta
{
    public class ConsultasEmpresa
    {
        public ConfiguracaoNFE ConfiguracaoNFe { get; set; }
        public ConfiguracaoNFE ConfiguracaoNFCe { get; set; }
        public ConfiguracaoNFE ConfiguracaoMDFe { get; set; }
        public ConfiguracaoNFE ConfiguracaoCTe { get; set; }
        public List<Consulta> Consultas { get; set; }
        public List<Consulta> ConsultasMDFe { get; set; }
        public List<Consulta> ConsultasCTe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFCe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesMDFe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesCTe { get; set; }
    }
}

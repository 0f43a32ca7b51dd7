/*
 * Groups one company's pending emissions by model, each with one configuration and a configuration
 * list, in the same shape as the query and event groupings.
 */
using SyveRel.Models.NotaFiscalEletronica.Emissao;
using System.Collections.Generic;

namespace SyveRel.Models.NotaFiscalEletronica.Emissao
{
    public class EmissoesEmpresa
    {
        public ConfiguracaoNFE ConfiguracaoNFe { get; set; }
        public ConfiguracaoNFE ConfiguracaoNFCe { get; set; }
        public ConfiguracaoNFE ConfiguracaoMDFe { get; set; }
        public ConfiguracaoNFE ConfiguracaoCTe { get; set; }
        public List<Emissao> Emissoes { get; set; }
        public List<Emissao> EmissoesMDFe { get; set; }
        public List<Emissao> EmissoesCTe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFCe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesMDFe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesCTe { get; set; }

        public EmissoesEmpresa()
        {
            // Only Emissoes is created here, so callers can add to it at once; the MDFe, CTe and
            // configuration lists stay null until assigned.
            Emissoes = new List<Emissao>();
        }
    }
}

/*
 * Groups one company's inutilização requests with the NFe and NFCe configurations. It has no MDFe
 * or CTe members, and its list starts null.
 */
using SyveRel.Models.NotaFiscalEletronica.Inutilizacao;
using System.Collections.Generic;

namespace SyveRel.Models.NotaFiscalEletronica.Inutilizacao
{
    public class InutilizacoesEmpresa
    {
        public ConfiguracaoNFE ConfiguracaoNFe { get; set; }
        public ConfiguracaoNFE ConfiguracaoNFCe { get; set; }
        public List<Inutilizacao> Inutilizacoes { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFCe { get; set; }
    }
}

/*
 * Holds a company's configuration as returned by the API: one settings record each for NFe and
 * NFCe, plus a list of records per model.
 */
using System.Collections.Generic;

namespace SyveRel.Models.NotaFiscalEletronica.Configuracao
{
    public class ConfiguracaoEmpresa
    {
        public ConfiguracaoNFE ConfiguracaoNFe { get; set; }
        public ConfiguracaoNFE ConfiguracaoNFCe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFCe { get; set; }
    }
}

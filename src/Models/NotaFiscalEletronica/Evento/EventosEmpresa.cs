/*
 * Groups one company's pending events by model, each with one configuration and a configuration
 * list. NFe and NFCe share Eventos. With no constructor, every list and configuration stays null
 * until assigned.
 */
using SyveRel.Models.NotaFiscalEletronica.Evento;
using System.Collections.Generic;

namespace SyveRel.Models.NotaFiscalEletronica.Evento
{
    public class EventosEmpresa
    {
        public ConfiguracaoNFE ConfiguracaoNFe { get; set; }
        public ConfiguracaoNFE ConfiguracaoNFCe { get; set; }
        public ConfiguracaoNFE ConfiguracaoMDFe { get; set; }
        public ConfiguracaoNFE ConfiguracaoCTe { get; set; }
        public List<Evento> Eventos { get; set; }
        public List<Evento> EventosMDFe { get; set; }
        public List<Evento> EventosCTe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesNFCe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesMDFe { get; set; }
        public List<ConfiguracaoNFE> ConfiguracoesCTe { get; set; }
    }
}

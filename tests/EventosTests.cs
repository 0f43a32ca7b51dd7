/*
 * Runs the event, voiding and query steps of TelaInicial over documents emitted earlier on the
 * same window. Ciclo runs one named step and returns only the messages that step produced. Evento,
 * EnvEvento and Inutilizacao build the XML bodies the ERP hands over, with the test CNPJ filled
 * in. The cancellation and query tests first emit documents with Ambiente.Emitir, so the events
 * refer to keys that exist. Afterwards each stored return is read with Ambiente.Retorno and its
 * response text and XML fields are checked.
 */
using SyveRel.Views;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SyveRel.Tests
{
    /// <summary>
    /// Eventos, inutilizações e consultas de um ciclo da TelaInicial (EmitirEventos,
    /// EmitirInutilizacoes, ConsultarDocumentosFiscais), sobre documentos emitidos antes
    /// </summary>
    public class EventosTests
    {
        /// <summary>
        /// Replacing WorkerMessages with a new list before the call drops the messages left by an
        /// earlier Emitir on the same window. The step must return true, so a failing step fails
        /// the test here.
        /// </summary>
        static List<string> Ciclo(TelaInicial tela, string etapa)
        {
            tela.WorkerMessages = new List<string>();
            Assert.Equal(true, Ambiente.Chamar(tela, etapa, Ambiente.Certificado()));
            return tela.WorkerMessages;
        }

        /// <summary>
        /// The element names follow the document type, so tipo "CTe" gives chCTe. Id, event type,
        /// date, protocol and justification are fixed, so the cancellations differ only in their
        /// key.
        /// </summary>
        static string Evento(string tipo, string chave) =>
            "<infEvento Id=\"ID110111" + chave + "01\"><cOrgao>35</cOrgao><tpAmb>2</tpAmb><CNPJ>" + Ambiente.Cnpj + "</CNPJ><ch" + tipo + ">" + chave + "</ch" + tipo +
            "><dhEvento>2026-12-14T11:00:00-03:00</dhEvento><tpEvento>110111</tpEvento><nSeqEvento>1</nSeqEvento><detEvento versao=\"4.00\"><descEvento>Cancelamento</descEvento>" +
            "<nProt>135000000000001</nProt><xJust>Cancelamento de teste do documento</xJust></detEvento></infEvento>";

        /// <summary>
        /// Wraps one NF-e event in an envEvento lot with idLote 1 in the NF-e namespace. The MDF-e
        /// and CT-e events are wrapped inline by the test, each with its own root and namespace.
        /// </summary>
        static string EnvEvento(string chave) =>
            "<envEvento versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><idLote>1</idLote><evento versao=\"1.00\">" + Evento("NFe", chave) + "</evento></envEvento>";

        /// <summary>
        /// Builds an unsigned inutNFe for the given model code, covering numbers 10 to 20 of series
        /// 1. The Id joins fixed parts with the test CNPJ and the model, so the NF-e and NFC-e
        /// requests differ only there.
        /// </summary>
        static string Inutilizacao(string modelo) =>
            "<inutNFe versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infInut Id=\"ID3526" + Ambiente.Cnpj + modelo + "001000000010000000020\"><tpAmb>2</tpAmb>" +
            "<xServ>INUTILIZAR</xServ><cUF>35</cUF><ano>26</ano><CNPJ>" + Ambiente.Cnpj + "</CNPJ><mod>" + modelo + "</mod><serie>1</serie><nNFIni>10</nNFIni><nNFFin>20</nNFFin>" +
            "<xJust>Falha na numeracao do sistema</xJust></infInut></inutNFe>";

        /// <summary>
        /// Pede ao ERP a emissão de uma NF-e, um MDF-e e um CT-e, a partir do número dado
        /// </summary>
        static (string nfe, string mdfe, string cte) PedirEmissoes(int numero)
        {
            // Consecutive numbers keep the three keys apart: PedirEmissoes(201) uses 201, 202 and
            // 203.
            var nfe = Ambiente.Chave("55", numero);
            var mdfe = Ambiente.Chave("58", numero + 1);
            var cte = Ambiente.Chave("57", numero + 2);
            Ambiente.Pedir("emissao", "nfe", new { NFeID = nfe, NumeroLote = 1, XMLNota = Ambiente.NFe(nfe) });
            Ambiente.Pedir("emissaoMDFe", "mdfe", new { NFeID = mdfe, NumeroLote = 2, XMLNota = Ambiente.MDFe(mdfe) });
            Ambiente.Pedir("emissaoCTe", "cte", new { NFeID = cte, NumeroLote = 3, XMLNota = Ambiente.CTe(cte) });
            return (nfe, mdfe, cte);
        }

        [Fact]
        public void CancelamentosDeNFeMDFeECTeEmitidosAntes()
        {
            Ambiente.Logar();
            var (nfe, mdfe, cte) = PedirEmissoes(201);
            var desconhecida = Ambiente.Chave("55", 299);
            using (var tela = new TelaInicial())
            {
                // All three documents must be authorized before any event is queued, because the
                // cancellations point at their keys.
                Assert.All(Ambiente.Emitir(tela), m => Assert.Contains("(Cod: 100)", m));

                Ambiente.Pedir("evento", "ev-nfe", new { NFeID = nfe, TipoEvento = "Cancelamento", NumeroLote = 1, XML = EnvEvento(nfe) });
                // This key was never emitted. The step still reports success for it, and the
                // server's refusal shows only in the stored RespostaEnvio checked further down.
                Ambiente.Pedir("evento", "ev-zdesconhecida", new { NFeID = desconhecida, TipoEvento = "Cancelamento", NumeroLote = 2, XML = EnvEvento(desconhecida) });
                Ambiente.Pedir("eventoMDFe", "ev-mdfe", new { NFeID = mdfe, TipoEvento = "Cancelamento", NumeroLote = 3,
                    XML = "<eventoMDFe versao=\"3.00\" xmlns=\"http://www.portalfiscal.inf.br/mdfe\">" + Evento("MDFe", mdfe) + "</eventoMDFe>" });
                Ambiente.Pedir("eventoCTe", "ev-cte", new { NFeID = cte, TipoEvento = "Cancelamento", NumeroLote = 4,
                    XML = "<eventoCTe versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/cte\">" + Evento("CTe", cte) + "</eventoCTe>" });

                // Messages come in the order of the request kinds: NF-e events (both ids, sorted),
                // then MDF-e, then CT-e.
                Assert.Equal(new[] {
                    "Evento Cancelamento NFe: " + nfe + " processado com sucesso",
                    "Evento Cancelamento NFe: " + desconhecida + " processado com sucesso",
                    "Evento Cancelamento MDFe: " + mdfe + " processado com sucesso",
                    "Evento Cancelamento CTe: " + cte + " processado com sucesso" }, Ciclo(tela, "EmitirEventos"));
            }

            var retornoNFe = Ambiente.Retorno("evento", "ev-nfe");
            // The NF-e event is signed with an XML-DSig Signature before it is sent.
            Assert.Contains("<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", (string)retornoNFe["XmlAssinado"]);
            // The lot status and the event status are joined by a literal backslash followed by n
            // ("\\n" in C#), not by a line break.
            Assert.Equal("Lote de Evento Processado (Cod: 128) \\n NFe : " + nfe + " Evento registrado e vinculado a NFe (Cod Evento: 135)", (string)retornoNFe["RespostaEnvio"]);
            Assert.Contains("<nProt>", (string)retornoNFe["XmlEnvio"]);
            Assert.Contains("Chave de Acesso inexistente (Cod Evento: 494)", (string)Ambiente.Retorno("evento", "ev-zdesconhecida")["RespostaEnvio"]);
            var retornoMDFe = Ambiente.Retorno("evento", "ev-mdfe");
            Assert.True((bool)retornoMDFe["ehMDFe"]);
            Assert.StartsWith("Evento registrado e vinculado a MDFe (Cod: 135)", (string)retornoMDFe["RespostaEnvio"]);
            var retornoCTe = Ambiente.Retorno("evento", "ev-cte");
            Assert.True((bool)retornoCTe["ehCTe"]);
            // The CT-e response appends the event type right after the key, with no separator.
            Assert.Equal("Evento registrado e vinculado a CTe (Cod: 135) \\n CTe : " + cte + "Cancelamento", (string)retornoCTe["RespostaEnvio"]);
            // XmlEnvio keeps the eventoCTe root exactly as the ERP supplied it.
            Assert.StartsWith("<eventoCTe", (string)retornoCTe["XmlEnvio"]);
            Assert.Contains("<retEventoCTe", (string)retornoCTe["XmlResposta"]);
        }

        /// <summary>
        /// Em Pernambuco (cUF 26), no layout 3.10, o evento vai com o SOAPAction da recepção de
        /// eventos, pelo qual o servidor o despacha
        /// </summary>
        [Fact]
        public void EventoDaNFeEmPernambucoNoLayout310()
        {
            Ambiente.Logar();
            // Edits the first NF-e configuration returned for the test CNPJ and passes it directly
            // to WebServerComunication. The event then goes out with cUF 26 and layout 3.10
            // without going through TelaInicial.
            var config = API.APIComunication.GetInstance().getConfiguracao(Ambiente.Cnpj).ConfiguracoesNFe[0];
            config.CodigoUF = "26";
            config.Versao = "3.10";
            var chave = Ambiente.Chave("55", 401);
            var retorno = new Business.BlEvento().EmitirEvento(new Business.WebServerComunication(Ambiente.Certificado(), config), Ambiente.Certificado(),
                new Models.NotaFiscalEletronica.Evento.Evento { NFeID = chave, TipoEvento = "Cancelamento", NumeroLote = 1, XML = EnvEvento(chave) });

            // The lot status shows the server accepted and dispatched the event under this UF and
            // layout.
            Assert.StartsWith("Lote de Evento Processado (Cod: 128)", retorno.RespostaEnvio);
        }

        [Fact]
        public void InutilizacoesDeNFeENFCe()
        {
            Ambiente.Logar();
            // EhNFCe is the only difference between the two voidings apart from the model code in
            // the XML.
            Ambiente.Pedir("inutilizacao", "inut-nfce", new { EhNFCe = true, XML = Inutilizacao("65") });
            Ambiente.Pedir("inutilizacao", "inut-nfe", new { EhNFCe = false, XML = Inutilizacao("55") });
            using (var tela = new TelaInicial())
                Assert.Equal(new[] { "Inutilizacação NFCe processada com sucesso", "Inutilizacação NFe processada com sucesso" }, Ciclo(tela, "EmitirInutilizacoes"));

            // Both voidings must produce the same response text, a Signature appended right after
            // infInut, and a protocol in XmlEnvio.
            foreach (var id in new[] { "inut-nfce", "inut-nfe" })
            {
                var retorno = Ambiente.Retorno("inutilizacao", id);
                Assert.Equal("Inutilização de número homologado (Cod: 102)", (string)retorno["RespostaEnvio"]);
                Assert.Contains("</infInut><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", (string)retorno["XmlAssinado"]);
                Assert.Contains("<nProt>", (string)retorno["XmlEnvio"]);
            }
            // The EhNFCe flag is copied into the stored return.
            Assert.True((bool)Ambiente.Retorno("inutilizacao", "inut-nfce")["EhNFCe"]);
        }

        [Fact]
        public void ConsultasDeNFeMDFeECTe()
        {
            Ambiente.Logar();
            var (nfe, mdfe, cte) = PedirEmissoes(301);
            using (var tela = new TelaInicial())
            {
                Ambiente.Emitir(tela);
                // The MDF-e receipt is read from the nRec in the stored emission lot and passed to
                // the MDF-e query as ReciboLote. The NF-e and CT-e queries go by key alone.
                var recibo = System.Text.RegularExpressions.Regex.Match((string)Ambiente.Retorno("emissao", "mdfe")["XmlEnvioLote"], "<nRec>(.*?)</nRec>").Groups[1].Value;
                Ambiente.Pedir("consulta", "c-nfe", new { NFeID = nfe, EhNFCe = false });
                Ambiente.Pedir("consultaMDFe", "c-mdfe", new { NFeID = mdfe, ReciboLote = recibo });
                Ambiente.Pedir("consultaCTe", "c-cte", new { NFeID = cte });
                Assert.Equal(new[] { "NFe " + nfe + " consultada com sucesso", "MDFe " + mdfe + " consultada com sucesso", "CTe " + cte + " consultada com sucesso" },
                    Ciclo(tela, "ConsultarDocumentosFiscais"));
            }

            var consultaNFe = Ambiente.Retorno("consulta", "c-nfe");
            // In the NF-e query the lot call reports cStat 106, and the authorization comes from
            // the situation call in XmlConsultaNota.
            Assert.Contains("<cStat>106</cStat>", (string)consultaNFe["XmlConsultaLote"]);
            Assert.Contains("<cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo><chNFe>" + nfe, (string)consultaNFe["XmlConsultaNota"]);
            var consultaMDFe = Ambiente.Retorno("consulta", "c-mdfe");
            Assert.True((bool)consultaMDFe["ehMDFe"]);
            Assert.Contains("<protMDFe", (string)consultaMDFe["XmlConsultaLote"]);
            Assert.Contains("<retConsSitMDFe", (string)consultaMDFe["XmlConsultaNota"]);
            var consultaCTe = Ambiente.Retorno("consulta", "c-cte");
            Assert.True((bool)consultaCTe["ehCTe"]);
            Assert.Contains("<protCTe", (string)consultaCTe["XmlConsultaNota"]);
            // For a CT-e query both stored fields hold the same XML.
            Assert.Equal((string)consultaCTe["XmlConsultaNota"], (string)consultaCTe["XmlConsultaLote"]);
        }
    }
}

/*
 * Runs the emission step of TelaInicial from start to finish. Each test calls Ambiente.Logar,
 * queues requests with Ambiente.Pedir under a kind and an id, and runs Ambiente.Emitir on a fresh
 * TelaInicial. It then compares the ordered window messages with the expected ones and reads back
 * what was stored for each id through Ambiente.Retorno. Requests go in under "emissao",
 * "emissaoMDFe" or "emissaoCTe", but every return is read back under "emissao", whatever the
 * document type.
 */
using SyveRel.Models.NotaFiscalEletronica;
using SyveRel.Views;
using Xunit;

namespace SyveRel.Tests
{
    /// <summary>
    /// Emissão de NFC-e, NF-e, MDF-e e CT-e pela TelaInicial.EmitirDocumentosFiscais, contra os
    /// substitutos do ERP e da SEFAZ: a mensagem da janela e o retorno que o ERP guarda
    /// </summary>
    public class EmissaoTests
    {
        [Fact]
        public void NFCeAssinadaComQRCodeEAutorizadaNaHora()
        {
            Ambiente.Logar();
            // Each test uses its own number (101 to 106) with Ambiente.Chave, so keys never
            // collide between tests.
            var chave = Ambiente.Chave("65", 101);
            // EhNFCe = true sends this request down the NFC-e path, so the stored signed XML must
            // gain an infNFeSupl block. VersaoQRCode = 1 picks the layout of the p= parameter
            // checked below.
            Ambiente.Pedir("emissao", "nfce", new { NFeID = chave, EhNFCe = true, NumeroLote = 1, XMLNota = Ambiente.NFe(chave), VersaoQRCode = 1 });
            using (var tela = new TelaInicial())
                Assert.Equal(new[] { "NFe " + chave + " (Cod: 100) Autorizado o uso da NFC-e" }, Ambiente.Emitir(tela));

            var retorno = Ambiente.Retorno("emissao", "nfce");
            // The QR Code block is already inside XmlAssinado, so the ERP stores the final XML
            // with the supplement, not the XML it sent.
            Assert.Contains("<infNFeSupl><qrCode>http://127.0.0.1:", (string)retorno["XmlAssinado"]);
            // The p= value starts with the key and continues with the fixed fields shown and the
            // six-digit token id 000001.
            Assert.Contains("?p=" + chave + "|2|2|000001|", (string)retorno["XmlAssinado"]);
            // An NFC-e is authorized in the same call: RespostaEnvio starts with the authorization
            // text, and the per-note query already carries a protocol.
            Assert.StartsWith("Autorizado o uso da NFC-e (Cod: 100) em ", (string)retorno["RespostaEnvio"]);
            Assert.Contains("<nProt>", (string)retorno["XmlConsultaNota"]);
        }

        [Fact]
        public void NFePorReciboEResultadoDoLote()
        {
            Ambiente.Logar();
            var chave = Ambiente.Chave("55", 102);
            Ambiente.Pedir("emissao", "nfe", new { NFeID = chave, EhNFCe = false, NumeroLote = 7, XMLNota = Ambiente.NFe(chave) });
            using (var tela = new TelaInicial())
                Assert.Equal(new[] { "NFe " + chave + " (Cod: 100) Autorizado o uso da NF-e" }, Ambiente.Emitir(tela));

            var retorno = Ambiente.Retorno("emissao", "nfe");
            // With EhNFCe false the flow goes by receipt. RespostaEnvio holds the receipt instead
            // of the authorization, XmlEnvioLote carries the nRec, and the protocol arrives only
            // with the lot query in XmlConsultaLote.
            Assert.StartsWith("Recibo=35", (string)retorno["RespostaEnvio"]);
            Assert.Contains("<infRec><nRec>", (string)retorno["XmlEnvioLote"]);
            Assert.Contains("<protNFe", (string)retorno["XmlConsultaLote"]);
            // A non-NFC-e document must never receive the QR Code supplement.
            Assert.DoesNotContain("infNFeSupl", (string)retorno["XmlAssinado"]);
        }

        [Fact]
        public void MDFeECTeComNumeroDoProtocolo()
        {
            Ambiente.Logar();
            var chaveMDFe = Ambiente.Chave("58", 103);
            var chaveCTe = Ambiente.Chave("57", 104);
            // MDF-e and CT-e go under their own request kinds, and Emitir reports them in the
            // order asserted below.
            Ambiente.Pedir("emissaoMDFe", "mdfe", new { NFeID = chaveMDFe, NumeroLote = 2, XMLNota = Ambiente.MDFe(chaveMDFe) });
            Ambiente.Pedir("emissaoCTe", "cte", new { NFeID = chaveCTe, NumeroLote = 3, XMLNota = Ambiente.CTe(chaveCTe) });
            using (var tela = new TelaInicial())
                Assert.Equal(new[] { "MDFe " + chaveMDFe + " (Cod: 100) Autorizado o uso do MDF-e", "CTe " + chaveCTe + " (Cod: 100) Autorizado o uso do CT-e" }, Ambiente.Emitir(tela));

            // Both are read back under "emissao". The flag spelling differs by type (ehMDFe,
            // ehCTE), so keep these names exact.
            var mdfe = Ambiente.Retorno("emissao", "mdfe");
            Assert.True((bool)mdfe["ehMDFe"]);
            Assert.Contains("<protMDFe", (string)mdfe["XmlConsultaLote"]);
            var cte = Ambiente.Retorno("emissao", "cte");
            Assert.True((bool)cte["ehCTE"]);
            Assert.Equal(3, (int)cte["tipoEmissao"]);
            // The stored CT-e protocol must be exactly 15 digits starting with 13.
            Assert.Matches("^13[0-9]{13}$", (string)cte["NumeroProtocolo"]);
            // After the cycle the ERP's pending folder must be empty, so every queued request was
            // consumed.
            Assert.Empty(System.IO.Directory.GetFiles(Ambiente.Erp.PastaPendentes));
        }

        /// <summary>
        /// O XML que já vem assinado do ERP segue como está: o íntegro é autorizado, o alterado
        /// depois da assinatura é rejeitado, e a rejeição chega ao retorno do ERP
        /// </summary>
        [Fact]
        public void DocumentoJaAssinadoSegueComoEstaEAlteradoERejeitado()
        {
            Ambiente.Logar();
            var chaveBoa = Ambiente.Chave("55", 105);
            var chaveAlterada = Ambiente.Chave("55", 106);
            // One AssinaturaDigital instance signs both documents. XMLStringAssinado is
            // overwritten by each Assinar call, so the first result is copied out before the
            // second call.
            var assinatura = new AssinaturaDigital();
            assinatura.Assinar(Ambiente.NFe(chaveBoa), "", Ambiente.Certificado());
            var assinadoBom = assinatura.XMLStringAssinado;
            assinatura.Assinar(Ambiente.NFe(chaveAlterada), "", Ambiente.Certificado());
            // Changing vNF after signing keeps the Signature element but breaks the match with the
            // signed content.
            var alterado = assinatura.XMLStringAssinado.Replace("<vNF>12.50</vNF>", "<vNF>1.00</vNF>");
            // The ids sort in the same order as the expected messages, good document first.
            Ambiente.Pedir("emissao", "a-boa", new { NFeID = chaveBoa, NumeroLote = 8, XMLNota = assinadoBom });
            Ambiente.Pedir("emissao", "b-alterada", new { NFeID = chaveAlterada, NumeroLote = 9, XMLNota = alterado });
            using (var tela = new TelaInicial())
                Assert.Equal(new[] {
                    "NFe " + chaveBoa + " (Cod: 100) Autorizado o uso da NF-e",
                    "NFe " + chaveAlterada + " (Cod: 297) Rejeição: Assinatura difere do calculado" }, Ambiente.Emitir(tela));

            // The already signed XML is stored unchanged, with no second signature added.
            Assert.Equal(assinadoBom, (string)Ambiente.Retorno("emissao", "a-boa")["XmlAssinado"]);
            var rejeitada = Ambiente.Retorno("emissao", "b-alterada");
            Assert.Equal(alterado, (string)rejeitada["XmlAssinado"]);
            // The lot query reports the signature rejection, while the per-note query finds no
            // authorized note.
            Assert.Contains("<cStat>297</cStat>", (string)rejeitada["XmlConsultaLote"]);
            Assert.Contains("<cStat>217</cStat>", (string)rejeitada["XmlConsultaNota"]);
        }
    }
}

/*
 * Tests BlEmissao, AssinaturaDigital and Utils directly, with no window or network involved.
 * XmlAssinado builds a minimal NFe with a made-up DigestValue, so the QR Code builder has dhEmi,
 * tpEmis, vNF, vICMS and the digest to read. Hex and Sha1 recompute the expected query parts
 * independently of the code under test. Prot, Envelope and Retorno assemble the XML that the
 * result-text methods parse. Certificate checks use the same test certificate and a stored expired
 * certificate read from the dados folder.
 */
using SyveRel.Business;
using SyveRel.Models.NotaFiscalEletronica;
using SyveRel.Models.NotaFiscalEletronica.Emissao;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace SyveRel.Tests
{
    /// <summary>
    /// Regras que os trabalhos usam sem servidor: o bloco do QR Code da NFC-e, os textos de
    /// resultado da emissão, a assinatura digital e a validação do certificado
    /// </summary>
    public class RegrasTests
    {
        /// <summary>
        /// The CSC is appended only when hashing, and it must never show up in the output XML.
        /// </summary>
        const string Csc = "CSCTESTE0123456789";
        static readonly string Chave = Ambiente.Chave("65", 1);
        /// <summary>
        /// NFCeCodigoToken "1" appears as cIdToken=000001 in version 1 and as a bare trailing 1 in
        /// version 2. The two WsConsulta URLs become the QR Code prefix and urlChave.
        /// </summary>
        static readonly ConfiguracaoNFE Config = new ConfiguracaoNFE
        {
            Versao = "4.00", AmbienteEmissao = "2", NFCeCodigoToken = "1", NFCeToken = Csc,
            WsConsultaNFCe = "http://sefaz.exemplo/qrcode?", WsConsultaPublicaNFCe = "http://sefaz.exemplo/consulta",
        };

        public RegrasTests()
        {
            // xUnit builds a new instance for each test, so every test runs under pt-BR. pt-BR
            // uses a comma as the decimal separator, so the expected 12.50 proves the values are
            // not formatted with the thread culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
        }

        /// <summary>
        /// Lowercase hex of the UTF-8 bytes, for example "abc=" gives 6162633d.
        /// </summary>
        static string Hex(string texto) => string.Concat(Encoding.UTF8.GetBytes(texto).Select(b => b.ToString("x2")));

        /// <summary>
        /// Uppercase hex of the SHA-1 digest; the hash in the QR Code is compared in this case.
        /// </summary>
        static string Sha1(string texto) => string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(texto)).Select(b => b.ToString("X2")));

        /// <summary>
        /// dest is inserted between emit and total. Passing "" leaves out the recipient, and a
        /// tpEmis other than "1" gives the contingency case.
        /// </summary>
        static string XmlAssinado(string dest, string tpEmis = "1") =>
            "<NFe><infNFe Id=\"NFe" + Chave + "\"><ide><dhEmi>2026-12-14T10:00:00-03:00</dhEmi><tpEmis>" + tpEmis + "</tpEmis></ide><emit><CNPJ>" + Ambiente.Cnpj +
            "</CNPJ></emit>" + dest + "<total><ICMSTot><vICMS>1.80</vICMS><vNF>12.50</vNF></ICMSTot></total></infNFe>" +
            "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><DigestValue>abc=</DigestValue></Signature></NFe>";

        /// <summary>
        /// Takes the first qrCode content, including any CDATA wrapper.
        /// </summary>
        static string QrCode(string xml) => System.Text.RegularExpressions.Regex.Match(xml, "<qrCode>(.*?)</qrCode>").Groups[1].Value;

        [Fact]
        public void QRCodeVersao1ComCpfDoDestinatarioEHashComOCsc()
        {
            // The recipient has both a punctuated CPF and a CNPJ. The expected cDest is the CPF
            // digits alone, so the CPF wins.
            var xml = new BlEmissao().GeraNode_infNFCeSupl(Chave, XmlAssinado("<dest><CPF>123.456.789-09</CPF><CNPJ>99888777000166</CNPJ></dest>"), Config, VersaoQRCode.v1_00);

            // Version 1 order: chNFe, nVersao=100, tpAmb, cDest, hex dhEmi, vNF, vICMS, hex
            // digVal. The hash covers this string plus "&cIdToken=000001" with the CSC appended
            // directly, with no separator.
            var consulta = "chNFe=" + Chave + "&nVersao=100&tpAmb=2&cDest=12345678909&dhEmi=" + Hex("2026-12-14T10:00:00-03:00") + "&vNF=12.50&vICMS=1.80&digVal=" + Hex("abc=");
            Assert.Equal("<![CDATA[http://sefaz.exemplo/qrcode?" + consulta + "&cIdToken=000001&cHashQRCode=" + Sha1(consulta + "&cIdToken=000001" + Csc) + "]]>", QrCode(xml));
            // infNFeSupl sits between the closing infNFe and the Signature, with urlChave as its
            // last child.
            Assert.Contains("</infNFe><infNFeSupl>", xml);
            Assert.Contains("<urlChave>http://sefaz.exemplo/consulta</urlChave></infNFeSupl><Signature", xml);
        }

        [Fact]
        public void QRCodeVersao1ComCnpjDoDestinatarioESemDestinatario()
        {
            var comCnpj = new BlEmissao().GeraNode_infNFCeSupl(Chave, XmlAssinado("<dest><CNPJ>99.888.777/0001-66</CNPJ></dest>"), Config, VersaoQRCode.v1_00);
            var semDest = new BlEmissao().GeraNode_infNFCeSupl(Chave, XmlAssinado(""), Config, VersaoQRCode.v1_00);

            // CNPJ punctuation is stripped. With no dest element the cDest parameter is left out
            // entirely, not sent empty.
            Assert.Contains("&cDest=99888777000166&", QrCode(comCnpj));
            Assert.DoesNotContain("cDest", QrCode(semDest));
        }

        [Fact]
        public void QRCodeVersao2Online()
        {
            var xml = new BlEmissao().GeraNode_infNFCeSupl(Chave, XmlAssinado("<dest><CPF>12345678909</CPF></dest>"), Config, VersaoQRCode.v2_00);

            // Online version 2: key, 2, 2 and the unpadded token id, joined by |. The hash is
            // SHA-1 of p followed by the CSC, with no CDATA around the URL.
            var p = Chave + "|2|2|1";
            Assert.Equal("http://sefaz.exemplo/qrcode?p=" + p + "|" + Sha1(p + Csc), QrCode(xml));
            Assert.Contains("<urlChave>http://sefaz.exemplo/consulta</urlChave>", xml);
        }

        /// <summary>
        /// Em contingência (tpEmis diferente de 1) o QR Code leva dia, valor e digVal; o último campo
        /// é o id do CSC, e o CSC só entra no hash
        /// </summary>
        [Fact]
        public void QRCodeVersao2OfflineNaoExpoeOCsc()
        {
            var xml = new BlEmissao().GeraNode_infNFCeSupl(Chave, XmlAssinado("", "9"), Config, VersaoQRCode.v2_00);

            // Contingency adds the day of dhEmi (14 from 2026-12-14), vNF and the hex digest
            // before the token id.
            var p = Chave + "|2|2|14|12.50|" + Hex("abc=") + "|1";
            Assert.Equal("http://sefaz.exemplo/qrcode?p=" + p + "|" + Sha1(p + Csc), QrCode(xml));
            Assert.DoesNotContain(Csc, xml);
        }

        /// <summary>
        /// A protocol block of the given type for the class key, with a fixed nProt and the given
        /// status and reason.
        /// </summary>
        static string Prot(string tipo, string cStat, string xMotivo) =>
            "<prot" + tipo + " versao=\"4.00\"><infProt><ch" + tipo + ">" + Chave + "</ch" + tipo + "><nProt>135</nProt><cStat>" + cStat + "</cStat><xMotivo>" + xMotivo + "</xMotivo></infProt></prot" + tipo + ">";

        /// <summary>
        /// Wraps a result in an envelope, so the parsers must find it below Body and resultado.
        /// </summary>
        static string Envelope(string ret) => "<?xml version=\"1.0\"?><Envelope><Body><resultado>" + ret + "</resultado></Body></Envelope>";

        /// <summary>
        /// A RetornoEmissao over a new Emissao with only the three fields these methods read.
        /// </summary>
        static RetornoEmissao Retorno(string lote, string nota, string resposta = null) =>
            new RetornoEmissao(new Emissao()) { XmlConsultaLote = lote, XmlConsultaNota = nota, RespostaEnvio = resposta };

        [Fact]
        public void ResultadoDaNFeVemDoLoteDaConsultaOuDaResposta()
        {
            var bl = new BlEmissao();
            var nota = Envelope("<retConsSitNFe><cStat>101</cStat><xMotivo>Cancelada</xMotivo>" + Prot("NFe", "100", "Autorizado") + "</retConsSitNFe>");
            var loteComProt = Envelope("<retConsReciNFe><cStat>104</cStat><xMotivo>Lote processado</xMotivo>" + Prot("NFe", "297", "Rejeição") + "</retConsReciNFe>");
            var loteSemProt = Envelope("<retConsReciNFe><cStat>106</cStat><xMotivo>Lote não localizado</xMotivo></retConsReciNFe>");
            var notaSemProt = Envelope("<retConsSitNFe><cStat>217</cStat><xMotivo>Não consta</xMotivo></retConsSitNFe>");

            // Lot with protocol wins: 297 from the lot instead of 100 from the note. A lot without
            // a protocol falls back to the note's protocol, whose 100 is used over the outer 101.
            // With no protocol anywhere, RespostaEnvio is returned. With only a protocol-less
            // note, the text is "Lote {n} reason (Cod: status)".
            Assert.Equal("NFe " + Chave + " (Cod: 297) Rejeição", bl.GetResultadoEmissaoFromXmlLote(Retorno(loteComProt, nota), 1));
            Assert.Equal("NFe " + Chave + " (Cod: 100) Autorizado", bl.GetResultadoEmissaoFromXmlLote(Retorno(loteSemProt, nota), 1));
            Assert.Equal("Erro de conexão", bl.GetResultadoEmissaoFromXmlLote(Retorno(loteSemProt, null, "Erro de conexão"), 1));
            Assert.Equal("Assinatura inválida", bl.GetResultadoEmissaoFromXmlLote(Retorno(null, null, "Assinatura inválida"), 1));
            Assert.Equal("Lote 1 Não consta (Cod: 217)", bl.GetResultadoEmissaoFromXmlLote(Retorno(null, notaSemProt), 1));
        }

        [Fact]
        public void ResultadoDoMDFeEDoCTe()
        {
            var bl = new BlEmissao();
            var loteMDFe = Envelope("<retConsReciMDFe><cStat>104</cStat><xMotivo>Lote processado</xMotivo>" + Prot("MDFe", "100", "Autorizado o uso do MDF-e") + "</retConsReciMDFe>");
            // The line break inserted before nProt shows that the CT-e parser copes with
            // multi-line XML.
            var cteEmLinhas = Envelope("<retCTe><cStat>100</cStat><xMotivo>Autorizado</xMotivo>" + Prot("CTe", "100", "Autorizado o uso do CT-e").Replace("<nProt>", "\n<nProt>") + "</retCTe>");
            var retornoCTe = Retorno(cteEmLinhas, null);

            Assert.Equal("MDFe " + Chave + " (Cod: 100) Autorizado o uso do MDF-e", bl.GetResultadoEmissaoFromXmlLoteMDFe(Retorno(loteMDFe, null), 1));
            Assert.Equal("Falha", bl.GetResultadoEmissaoFromXmlLoteMDFe(Retorno(null, null, "Falha"), 1));
            // The MDF-e fallback names the lot number passed in, while the CT-e fallback has no
            // lot.
            Assert.Equal("Lote 2 Não consta (Cod: 217)", bl.GetResultadoEmissaoFromXmlLoteMDFe(Retorno(null, Envelope("<retConsSitMDFe><cStat>217</cStat><xMotivo>Não consta</xMotivo></retConsSitMDFe>")), 2));
            Assert.Equal("CTe Não consta (Cod: 217)", bl.GetResultadoEmissaoFromXmlCTe(Retorno(null, Envelope("<retConsSitCTe><cStat>217</cStat><xMotivo>Não consta</xMotivo></retConsSitCTe>"))));
            Assert.Equal("CTe " + Chave + " (Cod: 100) Autorizado o uso do CT-e", bl.GetResultadoEmissaoFromXmlCTe(retornoCTe));
            // GetResultadoEmissaoFromXmlCTe rewrites XmlConsultaLote on the object it receives,
            // removing line breaks.
            Assert.DoesNotContain("\n", retornoCTe.XmlConsultaLote);
        }

        /// <summary>
        /// A assinatura confere com SignedXml; sem raiz vai para o pai do elemento assinado, com raiz
        /// para o elemento raiz; uma tag inexistente dá o motivo em vez do XML
        /// </summary>
        [Fact]
        public void AssinaturaDigitalConfereComSignedXml()
        {
            var certificado = Ambiente.Certificado();
            var assinatura = new AssinaturaDigital();
            assinatura.Assinar("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + Chave + "\"><ide/></infNFe></NFe>", "", certificado);
            // mensagemResultado holds the outcome, and XMLStringAssinado the signed text.
            Assert.Equal("Assinatura realizada com sucesso", assinatura.mensagemResultado);
            Assert.Contains("</infNFe><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", assinatura.XMLStringAssinado);
            Assert.True(Confere(assinatura.XMLStringAssinado, certificado));

            assinatura.Assinar("<envEvento><evento><infEvento Id=\"ID1\"><x>1</x></infEvento></evento></envEvento>", "infEvento", certificado, "evento");
            Assert.EndsWith("</Signature></evento></envEvento>", assinatura.XMLStringAssinado);
            Assert.True(Confere(assinatura.XMLStringAssinado, certificado));
            // Changing signed content after signing makes the check fail, so the reference covers
            // the infEvento body.
            Assert.False(Confere(assinatura.XMLStringAssinado.Replace("<x>1</x>", "<x>2</x>"), certificado));

            assinatura.Assinar("<MDFe><infNFe Id=\"X\"/></MDFe>", "infMDFe", certificado);
            Assert.NotEqual("Assinatura realizada com sucesso", assinatura.mensagemResultado);
        }

        /// <summary>
        /// PreserveWhitespace keeps the text byte for byte as signed. The first Signature element
        /// is loaded, and the check requires RSA-SHA1 as the method. CheckSignature with true
        /// verifies only the signature against the certificate key, without validating the
        /// certificate chain or dates.
        /// </summary>
        static bool Confere(string xml, X509Certificate2 certificado)
        {
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(xml);
            var signedXml = new SignedXml(documento);
            signedXml.LoadXml((XmlElement)documento.GetElementsByTagName("Signature")[0]);
            return signedXml.SignedInfo.SignatureMethod == SignedXml.XmlDsigRSASHA1Url && signedXml.CheckSignature(certificado, true);
        }

        [Fact]
        public void CertificadoVazioOuVencidoERecusadoECnpjLidoDoTitular()
        {
            // Reset leaves an empty certificate, the case reported as no certificate selected.
            var vazio = new X509Certificate2();
            vazio.Reset();
            var vencido = new X509Certificate2(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados", "vencido.cer")));

            Assert.False(Utils.Utils.ValidaCertificado(vazio, out var msgVazio));
            Assert.Equal("Nenhum certificado digital foi selecionado.", msgVazio);
            Assert.False(Utils.Utils.ValidaCertificado(vencido, out var msgVencido));
            Assert.Contains("fora do período de validade", msgVencido);
            Assert.True(Utils.Utils.ValidaCertificado(Ambiente.Certificado(), out var msgValido));
            // The success message carries the holder name with the CNPJ after a colon.
            Assert.Contains("EMPRESA TESTE LTDA:" + Ambiente.Cnpj, msgValido);
            // The CNPJ is read from the holder even when the certificate is out of date.
            Assert.Equal(Ambiente.Cnpj, Utils.Utils.GetCnpjCertificado(vencido));
        }
    }
}

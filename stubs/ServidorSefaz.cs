// Substituto dos serviços web da SEFAZ (não disponíveis aqui), só em 127.0.0.1. Responde a cada
// pedido a partir do próprio pedido: confere a assinatura XML com o certificado que ela traz
// (SignedXml), tira a chave do Id do elemento assinado, entrega números de recibo e de protocolo e
// os guarda para as consultas seguintes; assinatura que não confere, recibo ou chave desconhecidos
// são rejeitados com cStat e xMotivo próprios, e um SOAPAction de outro serviço é recusado. As
// respostas seguem a forma que WebServerComunication lê por posição: Envelope, Body, o elemento de
// resultado e o ret... dentro.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace SyveRel.Stubs
{
    public class ServidorSefaz
    {
        const string VerAplic = "SUBSTITUTO-SEFAZ";

        /// <summary>
        /// Situação de um documento (ou evento) processado
        /// </summary>
        class Protocolo
        {
            public string Chave, CStat, XMotivo, NProt, DhRecbto;
            public string SituacaoCStat, SituacaoXMotivo;
        }

        readonly HttpListener listener = new HttpListener();
        readonly ConcurrentDictionary<string, Protocolo> documentos = new ConcurrentDictionary<string, Protocolo>();
        readonly ConcurrentDictionary<string, List<Protocolo>> lotes = new ConcurrentDictionary<string, List<Protocolo>>();
        long sequencia;

        /// <summary>
        /// Operação (SOAPAction) de cada serviço, nos layouts 3.10 e 4.00: o servidor despacha por
        /// ela, e a de outro serviço é recusada
        /// </summary>
        static readonly Dictionary<string, string[]> Operacoes = new Dictionary<string, string[]>
        {
            ["consStatServ"] = new[] { "/nfeStatusServicoNF2", "/NFeStatusServico4" },
            ["enviNFe"] = new[] { "/nfeAutorizacaoLote", "/NFeAutorizacao4" },
            ["consReciNFe"] = new[] { "/nfeRetAutorizacaoLote", "/NFeRetAutorizacao4" },
            ["consSitNFe"] = new[] { "/nfeConsultaNF2", "/NFeConsultaProtocolo4" },
            ["envEvento"] = new[] { "/nfeRecepcaoEvento", "/NFeRecepcaoEvento4" },
            ["inutNFe"] = new[] { "/nfeInutilizacaoNF2", "/NFeInutilizacao4" },
            ["CTe"] = new[] { "/CteRecepcaoCT" },
            ["consSitCTe"] = new[] { "/CteConsultaCT" },
        };

        public ServidorSefaz(int porta)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/sefaz/");
        }

        public void Iniciar()
        {
            listener.Start();
            ServidorHttp.Atender(listener, Responder);
        }

        public void Parar() => listener.Close();

        (int, string) Responder(HttpListenerRequest req, string corpo)
        {
            var envelope = new XmlDocument { PreserveWhitespace = true };
            envelope.LoadXml(corpo);
            var body = envelope.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "Body");
            var dadosMsg = body.ChildNodes.OfType<XmlElement>().First();
            var pedido = dadosMsg.ChildNodes.OfType<XmlElement>().FirstOrDefault() ?? Descompactar(dadosMsg.InnerText);
            var acao = req.Headers["SOAPAction"];
            if (acao != null && !(Operacoes.TryGetValue(pedido.LocalName, out var operacoes) && operacoes.Contains(acao.Trim('"'))))
                return (500, "SOAPAction " + acao + " não é operação do serviço de " + pedido.LocalName);

            string ret;
            switch (pedido.LocalName)
            {
                case "consStatServ": ret = StatusServico(pedido); break;
                case "enviNFe": ret = RecepcaoLote(pedido, "NFe", "infNFe", "nfe"); break;
                case "enviMDFe": ret = RecepcaoLote(pedido, "MDFe", "infMDFe", "mdfe"); break;
                case "consReciNFe": ret = RetornoLote(pedido, "NFe", "nfe"); break;
                case "consReciMDFe": ret = RetornoLote(pedido, "MDFe", "mdfe"); break;
                case "consSitNFe": ret = Consulta(pedido, "NFe", "nfe"); break;
                case "consSitMDFe": ret = Consulta(pedido, "MDFe", "mdfe"); break;
                case "consSitCTe": ret = Consulta(pedido, "CTe", "cte"); break;
                case "CTe": ret = RecepcaoCTe(pedido); break;
                case "envEvento": ret = EnvioEvento(pedido); break;
                case "eventoMDFe": ret = Evento(pedido, "MDFe", "mdfe"); break;
                case "eventoCTe": ret = Evento(pedido, "CTe", "cte"); break;
                case "inutNFe": ret = Inutilizacao(pedido); break;
                default: return (400, "Serviço desconhecido: " + pedido.LocalName);
            }
            var resultado = dadosMsg.LocalName.Replace("DadosMsg", "ResultMsg");
            return (200, "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" +
                "<" + resultado + " xmlns=\"" + dadosMsg.NamespaceURI + "\">" + ret + "</" + resultado + "></soap:Body></soap:Envelope>");
        }

        /// <summary>
        /// O CT-e vem compactado (gzip) em Base64 dentro de cteDadosMsg
        /// </summary>
        static XmlElement Descompactar(string base64)
        {
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64.Trim())), CompressionMode.Decompress))
            using (var leitor = new StreamReader(gzip, Encoding.UTF8))
            {
                var documento = new XmlDocument { PreserveWhitespace = true };
                documento.LoadXml(leitor.ReadToEnd());
                return documento.DocumentElement;
            }
        }

        static string E(string nome, string valor) => valor == null ? string.Empty : "<" + nome + ">" + SecurityElement.Escape(valor) + "</" + nome + ">";

        static string Valor(XmlElement elemento, string nome) => elemento.GetElementsByTagName(nome).OfType<XmlElement>().FirstOrDefault()?.InnerText;

        static string Agora() => DateTime.UtcNow.AddHours(-3).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "-03:00";

        string Numero(string prefixo) => prefixo + Interlocked.Increment(ref sequencia).ToString("D13");

        /// <summary>
        /// Confere a assinatura do documento com o certificado que ela traz. Devolve nulo quando
        /// confere, senão o motivo da rejeição; chave recebe os dígitos do Id do elemento assinado.
        /// </summary>
        static string ConfereAssinatura(XmlElement documento, string tagAssinada, out string chave)
        {
            var copia = new XmlDocument { PreserveWhitespace = true };
            copia.LoadXml(documento.OuterXml);
            var assinado = copia.GetElementsByTagName(tagAssinada).OfType<XmlElement>().FirstOrDefault();
            chave = Regex.Replace(assinado?.GetAttribute("Id") ?? string.Empty, "[^0-9]", string.Empty);
            var assinatura = copia.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            if (assinado == null || assinatura == null)
                return "Rejeição: Documento sem assinatura";

            var signedXml = new SignedXml(copia);
            signedXml.LoadXml(assinatura);
            var certificado = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
            if (certificado == null)
                return "Rejeição: Certificado ausente na assinatura";
            if (((Reference)signedXml.SignedInfo.References[0]).Uri != "#" + assinado.GetAttribute("Id"))
                return "Rejeição: Assinatura não referencia o elemento " + tagAssinada;
            if (!signedXml.CheckSignature(certificado, true))
                return "Rejeição: Assinatura difere do calculado";
            return null;
        }

        /// <summary>
        /// Autoriza o documento cuja assinatura confere e o guarda pela chave
        /// </summary>
        Protocolo Autorizar(XmlElement documento, string tagAssinada, string tipo)
        {
            var rejeicao = ConfereAssinatura(documento, tagAssinada, out var chave);
            var protocolo = new Protocolo { Chave = chave, DhRecbto = Agora(), CStat = "297", XMotivo = rejeicao };
            if (rejeicao == null)
            {
                var modelo = chave.Length == 44 ? chave.Substring(20, 2) : "55";
                protocolo.CStat = "100";
                protocolo.XMotivo = "Autorizado o uso d" + (tipo == "NFe" && modelo == "65" ? "a NFC-e" : tipo == "NFe" ? "a NF-e" : "o " + tipo.Insert(tipo.Length - 1, "-"));
                protocolo.NProt = Numero("13");
                protocolo.SituacaoCStat = protocolo.CStat;
                protocolo.SituacaoXMotivo = protocolo.XMotivo;
                documentos[chave] = protocolo;
            }
            return protocolo;
        }

        static string Prot(Protocolo p, string tipo, string tpAmb) =>
            "<prot" + tipo + " versao=\"4.00\"><infProt>" + E("tpAmb", tpAmb) + E("verAplic", VerAplic) + E("ch" + tipo, p.Chave) + E("dhRecbto", p.DhRecbto) +
            E("nProt", p.NProt) + E("cStat", p.CStat) + E("xMotivo", p.XMotivo) + "</infProt></prot" + tipo + ">";

        static string Ns(string ns) => " xmlns=\"http://www.portalfiscal.inf.br/" + ns + "\"";

        string StatusServico(XmlElement pedido)
        {
            return "<retConsStatServ versao=\"4.00\"" + Ns("nfe") + ">" + E("tpAmb", Valor(pedido, "tpAmb")) + E("verAplic", VerAplic) + E("cStat", "107") +
                E("xMotivo", "Serviço em Operação") + E("cUF", Valor(pedido, "cUF")) + E("dhRecbto", Agora()) + E("tMed", "1") + "</retConsStatServ>";
        }

        /// <summary>
        /// enviNFe e enviMDFe: indSinc 1 responde o protocolo já; senão um recibo para consultar depois
        /// </summary>
        string RecepcaoLote(XmlElement pedido, string tipo, string tagAssinada, string ns)
        {
            var tpAmb = Valor(pedido, "tpAmb");
            var protocolos = pedido.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == tipo).Select(d => Autorizar(d, tagAssinada, tipo)).ToList();
            var inicio = "<retEnvi" + tipo + " versao=\"" + pedido.GetAttribute("versao") + "\"" + Ns(ns) + ">" + E("tpAmb", tpAmb) + E("verAplic", VerAplic);
            if (Valor(pedido, "indSinc") == "1")
                return inicio + E("cStat", "104") + E("xMotivo", "Lote processado") + E("dhRecbto", Agora()) +
                    string.Concat(protocolos.Select(p => Prot(p, tipo, tpAmb))) + "</retEnvi" + tipo + ">";

            var recibo = Numero("35");
            lotes[recibo] = protocolos;
            return inicio + E("cStat", "103") + E("xMotivo", "Lote recebido com sucesso") + E("dhRecbto", Agora()) +
                "<infRec>" + E("nRec", recibo) + E("tMed", "1") + "</infRec></retEnvi" + tipo + ">";
        }

        string RetornoLote(XmlElement pedido, string tipo, string ns)
        {
            var recibo = Valor(pedido, "nRec");
            var tpAmb = Valor(pedido, "tpAmb");
            var conteudo = lotes.TryGetValue(recibo ?? string.Empty, out var protocolos)
                ? E("cStat", "104") + E("xMotivo", "Lote processado") + E("dhRecbto", Agora()) + string.Concat(protocolos.Select(p => Prot(p, tipo, tpAmb)))
                : E("cStat", "106") + E("xMotivo", "Rejeição: Lote não localizado");
            return "<retConsReci" + tipo + " versao=\"" + pedido.GetAttribute("versao") + "\"" + Ns(ns) + ">" + E("tpAmb", tpAmb) + E("verAplic", VerAplic) +
                E("nRec", recibo) + conteudo + "</retConsReci" + tipo + ">";
        }

        string Consulta(XmlElement pedido, string tipo, string ns)
        {
            var chave = Valor(pedido, "ch" + tipo);
            var tpAmb = Valor(pedido, "tpAmb");
            var conteudo = documentos.TryGetValue(chave ?? string.Empty, out var p)
                ? E("cStat", p.SituacaoCStat) + E("xMotivo", p.SituacaoXMotivo) + E("ch" + tipo, chave) + Prot(p, tipo, tpAmb)
                : E("cStat", "217") + E("xMotivo", "Rejeição: " + tipo + " não consta na base de dados da SEFAZ") + E("ch" + tipo, chave);
            return "<retConsSit" + tipo + " versao=\"" + pedido.GetAttribute("versao") + "\"" + Ns(ns) + ">" + E("tpAmb", tpAmb) + E("verAplic", VerAplic) +
                conteudo + "</retConsSit" + tipo + ">";
        }

        string RecepcaoCTe(XmlElement cte)
        {
            var tpAmb = Valor(cte, "tpAmb");
            var p = Autorizar(cte, "infCte", "CTe");
            return "<retCTe versao=\"4.00\"" + Ns("cte") + ">" + E("tpAmb", tpAmb) + E("verAplic", VerAplic) + E("cStat", p.CStat) + E("xMotivo", p.XMotivo) +
                E("dhRecbto", p.DhRecbto) + Prot(p, "CTe", tpAmb) + "</retCTe>";
        }

        /// <summary>
        /// Registra o evento de um documento conhecido; o cancelamento (110111) muda a situação dele
        /// </summary>
        string InfEventoRetorno(XmlElement evento, string tipo)
        {
            var rejeicao = ConfereAssinatura(evento, "infEvento", out var digitos);
            var chave = digitos.Length >= 50 ? digitos.Substring(6, 44) : Valor(evento, "ch" + tipo);
            var tpEvento = Valor(evento, "tpEvento");
            string cStat = "297", xMotivo = rejeicao, nProt = null;
            Protocolo documento = null;
            if (rejeicao == null && !documentos.TryGetValue(chave ?? string.Empty, out documento))
            {
                cStat = "494";
                xMotivo = "Rejeição: Chave de Acesso inexistente";
            }
            else if (rejeicao == null)
            {
                cStat = "135";
                xMotivo = "Evento registrado e vinculado a " + tipo;
                nProt = Numero("13");
                if (tpEvento == "110111")
                {
                    documento.SituacaoCStat = "101";
                    documento.SituacaoXMotivo = "Cancelamento de " + tipo + " homologado";
                }
            }
            return "<infEvento>" + E("tpAmb", Valor(evento, "tpAmb")) + E("verAplic", VerAplic) + E("cOrgao", Valor(evento, "cOrgao")) + E("cStat", cStat) +
                E("xMotivo", xMotivo) + E("ch" + tipo, chave) + E("tpEvento", tpEvento) + E("xEvento", Valor(evento, "descEvento")) +
                E("nSeqEvento", Valor(evento, "nSeqEvento")) + E("dhRegEvento", Agora()) + E("nProt", nProt) + "</infEvento>";
        }

        string EnvioEvento(XmlElement pedido)
        {
            var eventos = pedido.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "evento");
            return "<retEnvEvento versao=\"1.00\"" + Ns("nfe") + ">" + E("idLote", Valor(pedido, "idLote")) + E("tpAmb", Valor(pedido, "tpAmb")) +
                E("verAplic", VerAplic) + E("cOrgao", Valor(pedido, "cOrgao")) + E("cStat", "128") + E("xMotivo", "Lote de Evento Processado") +
                string.Concat(eventos.Select(e => "<retEvento versao=\"1.00\">" + InfEventoRetorno(e, "NFe") + "</retEvento>")) + "</retEnvEvento>";
        }

        string Evento(XmlElement evento, string tipo, string ns)
        {
            return "<retEvento" + tipo + " versao=\"" + evento.GetAttribute("versao") + "\"" + Ns(ns) + ">" + InfEventoRetorno(evento, tipo) + "</retEvento" + tipo + ">";
        }

        string Inutilizacao(XmlElement pedido)
        {
            var rejeicao = ConfereAssinatura(pedido, "infInut", out _);
            var campos = string.Concat(new[] { "cUF", "ano", "CNPJ", "mod", "serie", "nNFIni", "nNFFin" }.Select(c => E(c, Valor(pedido, c))));
            return "<retInutNFe versao=\"" + pedido.GetAttribute("versao") + "\"" + Ns("nfe") + "><infInut>" + E("tpAmb", Valor(pedido, "tpAmb")) +
                E("verAplic", VerAplic) + E("cStat", rejeicao == null ? "102" : "297") + E("xMotivo", rejeicao ?? "Inutilização de número homologado") +
                campos + E("dhRecbto", Agora()) + E("nProt", rejeicao == null ? Numero("13") : null) + "</infInut></retInutNFe>";
        }
    }
}

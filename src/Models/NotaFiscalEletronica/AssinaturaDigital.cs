using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace SyveRel.Models.NotaFiscalEletronica
{
    /// <summary>
    /// Assinatura digital XML (XML-DSig envelopada) dos documentos fiscais com o certificado da empresa
    /// </summary>
    public class AssinaturaDigital
    {
        /// <summary>
        /// "Assinatura realizada com sucesso" ou o motivo da falha
        /// </summary>
        public string mensagemResultado { get; private set; }

        /// <summary>
        /// XML com a assinatura
        /// </summary>
        public string XMLStringAssinado { get; private set; }

        /// <summary>
        /// Assina o elemento tag (vazio: infNFe) e põe a assinatura no elemento pai dele
        /// </summary>
        public void Assinar(string xml, string tag, X509Certificate2 certificado)
        {
            Assinar(xml, tag, certificado, string.Empty);
        }

        /// <summary>
        /// Assina o elemento tag (vazio: infNFe), pela referência ao seu Id, e põe a assinatura no
        /// elemento raiz informado
        /// </summary>
        public void Assinar(string xml, string tag, X509Certificate2 certificado, string raiz)
        {
            try
            {
                if (string.IsNullOrEmpty(tag))
                    tag = "infNFe";

                var documento = new XmlDocument();
                documento.LoadXml(xml);

                var elemento = documento.GetElementsByTagName(tag)[0] as XmlElement;
                if (elemento == null)
                {
                    mensagemResultado = "A tag " + tag + " não existe no XML";
                    return;
                }

                var signedXml = new SignedXml(documento);
                signedXml.SigningKey = certificado.PrivateKey;
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

                var referencia = new Reference("#" + elemento.GetAttribute("Id"));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(referencia);

                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();

                var destino = string.IsNullOrEmpty(raiz) ? elemento.ParentNode : documento.GetElementsByTagName(raiz)[0];
                if (destino == null)
                {
                    mensagemResultado = "A tag " + raiz + " não existe no XML";
                    return;
                }
                destino.AppendChild(documento.ImportNode(signedXml.GetXml(), true));

                XMLStringAssinado = documento.OuterXml;
                mensagemResultado = "Assinatura realizada com sucesso";
            }
            catch (Exception ex)
            {
                mensagemResultado = "Erro ao assinar o XML: " + ex.Message;
            }
        }
    }
}

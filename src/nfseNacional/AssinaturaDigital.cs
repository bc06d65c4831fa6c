/*
 * Signs an XML string as an enveloped XML-DSig with an X509 certificate. It loads the text, finds
 * the target element by tag name, and requires an Id on that element and a certificate holding a
 * private key. It then builds an RSA-SHA256 signature over the reference "#Id" and inserts the
 * Signature element as the target's next sibling. Each failing check returns its code at once, so
 * the first one to fail decides the code. XMLStringAssinado is set only on success; after a
 * failure it keeps whatever an earlier call on the same object left.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace XMLSigNFe
{
    public class AssinaturaDigital
    {
        public string XMLStringAssinado { get; private set; }
        public string mensagemResultado { get; private set; }

        /// <summary>
        /// Assina (enveloped, RSA-SHA256) o primeiro elemento de nome tagUri pelo seu atributo Id
        /// e põe a Signature logo depois dele. Devolve "0" quando assinou; senão outro código, com
        /// o motivo em mensagemResultado.
        /// </summary>
        public string Assinar(string xml, string tagUri, X509Certificate2 cert)
        {
            var doc = new XmlDocument();
            // Whitespace is kept so that the saved OuterXml has the same text nodes the digest was
            // computed over.
            doc.PreserveWhitespace = true;
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                mensagemResultado = "XML mal formado: " + ex.Message;
                return "1";
            }

            // This matches the qualified name anywhere in the document. An index past the end
            // gives null, so a missing tag returns code 2 instead of throwing.
            var elemTarget = doc.GetElementsByTagName(tagUri)[0] as XmlElement;
            if (elemTarget == null)
            {
                mensagemResultado = "Elemento '" + tagUri + "' não encontrado para assinatura.";
                return "2";
            }

            string id = elemTarget.GetAttribute("Id");
            if (string.IsNullOrEmpty(id))
            {
                mensagemResultado = "O atributo 'Id' do elemento '" + tagUri + "' é obrigatório para assinatura.";
                return "3";
            }

            if (cert == null || !cert.HasPrivateKey)
            {
                mensagemResultado = "Certificado não encontrado ou sem chave privada.";
                return "4";
            }

            var signedXml = new SignedXml(doc);
            signedXml.SigningKey = cert.GetRSAPrivateKey();
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            Reference reference = new Reference("#" + id);
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            // GetXml builds the signature in a separate document, so the node is imported before
            // InsertAfter can place it in this one.
            elemTarget.ParentNode.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), elemTarget);
            XMLStringAssinado = doc.OuterXml;
            mensagemResultado = "Assinado.";
            return "0";
        }
    }
}

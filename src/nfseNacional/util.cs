/*
 * Validates XML files against two XSD files read from pathPrincipal\nfseNacional\schemas, verifies
 * enveloped XML signatures with the certificate embedded in KeyInfo, signs XML through
 * AssinaturaDigital, and converts text to and from gzip plus Base64. ValidarXML must run before
 * ValidationCallBack can log anything: it stores the base path in pathPrincipalGeral and resets
 * the static ret, which the callback sets to false for each event it does not ignore while
 * appending a line to retValidacao.txt. Signature checks copy the first matching element into a
 * fresh document and test its first Signature. The other helpers extract tag text by regex, strip
 * accents and wrap XmlSerializer.
 */
using Microsoft.Win32;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using XMLSigNFe;

namespace nfseNacional
{
    internal class util
    {
        bool falhou = false;

        public bool Falhou
        {
            get
            {
                return falhou;
            }
        }

        /// <summary>
        /// Static, so one value is shared by every util instance: ValidarXML sets it to true on
        /// entry and returns it, while ValidationCallBack and the catch block in ValidarXML set it
        /// to false.
        /// </summary>
        public static bool ret;
        /// <summary>
        /// Base folder saved by ValidarXML; ValidationCallBack builds the retValidacao.txt path
        /// from it, so it stays null until ValidarXML has run.
        /// </summary>
        string pathPrincipalGeral;
        private string _pathPrincipal
        {
            get { return pathPrincipalGeral; }
        }

        // Com NFSE_URL_BASE definida (por exemplo http://127.0.0.1:8080), o esquema e o host da URL
        // passam a ser os dela; sem ela, a URL fica como está.
        public static string UrlServico(string url)
        {
            string urlBase = Environment.GetEnvironmentVariable("NFSE_URL_BASE");
            return string.IsNullOrEmpty(urlBase) ? url : urlBase.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>
        /// Returns true only when the XML reads to the end with no event that ValidationCallBack
        /// keeps; a missing schema file gives false at once without logging, and any exception
        /// (unreadable or malformed XML, bad schema) gives false through the catch.
        /// </summary>
        public bool ValidarXML(string pathPrincipal, string pathXML, string pathSchema)
        {
            List<string> erros = new List<string>();
            ret = true;
            // Stored for ValidationCallBack, which is an event handler and has no other way to
            // reach the base path.
            pathPrincipalGeral = pathPrincipal;

            // Configurações para o carregamento dos schemas (permite referenciar arquivos externos)
            XmlReaderSettings schemaSettings = new XmlReaderSettings();
            // Parse lets schema files that carry a DOCTYPE load; with Prohibit, XmlReader throws
            // on them.
            schemaSettings.DtdProcessing = DtdProcessing.Parse; // Ou Prohibit, dependendo da necessidade
            schemaSettings.ValidationType = ValidationType.Schema;

            // Configurações para a leitura do XML a ser validado
            XmlReaderSettings xmlSettings = new XmlReaderSettings();
            xmlSettings.ValidationType = ValidationType.Schema;
            // The validated document may not carry a DTD, and with no resolver the schemaLocation
            // hints inside it are not fetched, so every schema has to be added to the set by hand
            // as below.
            xmlSettings.DtdProcessing = DtdProcessing.Prohibit;
            xmlSettings.XmlResolver = null;
            xmlSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ProcessInlineSchema;
            // Without this flag warnings never reach the handlers, so the unused-declaration
            // filter in ValidationCallBack would have nothing to drop.
            xmlSettings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;

            try
            {
                // 1. Carregar schema secundário manualmente (Dependência xsi:schemaLocation)
                string pathSchemaSecundario = Path.Combine(pathPrincipal + @"\nfseNacional\schemas", "xmldsig-core-schema.xsd");

                if (!File.Exists(pathSchemaSecundario))
                {
                    return false;
                }

                using (XmlReader r = XmlReader.Create(pathSchemaSecundario, schemaSettings))
                {
                    // Registered under the xmldsig namespace before the main schema, so the main
                    // schema's references to signature elements can be found in this set.
                    xmlSettings.Schemas.Add("http://www.w3.org/2000/09/xmldsig#", r);
                }

                // 2. Carregar schema principal
                string pathSchemaPrincipal = Path.Combine(pathPrincipal + @"\nfseNacional\schemas", "NFSe_v1.00.xsd");

                if (!File.Exists(pathSchemaPrincipal))
                {
                    return false;
                }

                // Passamos nulo como targetNamespace. 
                // O .NET lê o atributo targetNamespace de dentro do arquivo XSD automaticamente.
                using (XmlReader r = XmlReader.Create(pathSchemaPrincipal, schemaSettings))
                {
                    xmlSettings.Schemas.Add(null, r);
                }

                // 3. Definir o manipulador de eventos
                xmlSettings.ValidationEventHandler += delegate (object sender, System.Xml.Schema.ValidationEventArgs args)
                {
                    string nivel = args.Severity == XmlSeverityType.Warning ? "[Aviso]" : "[Erro]";
                    erros.Add($"{nivel} Linha {args.Exception.LineNumber}: {args.Message}");
                };
                xmlSettings.ValidationEventHandler += ValidationCallBack;

                // 4. Processar XML
                string conteudoXml = File.ReadAllText(pathXML);
                using (StringReader stringReader = new StringReader(conteudoXml))
                {
                    using (XmlReader xmlReader = XmlReader.Create(stringReader, xmlSettings))
                    {
                        // Reading every node is what drives validation: each problem raises the
                        // handlers during Read, while malformed XML throws XmlException into the
                        // catch.
                        while (xmlReader.Read()) { }
                    }
                }
            }
            catch (Exception ex)
            {
                erros.Add($"Erro Crítico: {ex.Message}");
                ret = false;
            }

            // True only if ValidationCallBack never got past its ignore filter during this read
            // and no exception occurred.
            return ret;
        }

        private void ValidationCallBack(object sender, System.Xml.Schema.ValidationEventArgs args)
        {
            if (args.Severity == XmlSeverityType.Warning)
            {
                // Invariant lower-casing makes the match independent of the machine's culture and
                // of the message's capitalisation.
                string msg = args.Message.ToLower(System.Globalization.CultureInfo.InvariantCulture);

                // Cobre as duas línguas para capturarmos os avisos inúteis em qualquer máquina
                if (msg.Contains("não foi usado") ||
                    msg.Contains("is not used") ||
                    msg.Contains("has been declared but is not used"))
                {
                    return; // Ignora imediatamente este aviso e interrompe a execução do evento
                }
            }

            RegistryKey key = Registry.CurrentUser.OpenSubKey("nfe", true);

            string pathArquivo = pathPrincipalGeral + @"\nfseNacional\arquivos\retornos\retValidacao.txt";

            ret = false;
            // The append flag creates the file on first use and adds to it afterwards, so lines
            // from earlier validations stay; the retornos folder must already exist.
            StreamWriter arqValidacao = new StreamWriter(pathArquivo, true);
            string msgValida = String.Format("Linha: {0}, Posição: {1} - {2}", args.Exception.LineNumber, args.Exception.LinePosition, args.Message);

            if (args.Severity == XmlSeverityType.Warning)
                arqValidacao.WriteLine("* " + TirarAcentos("[AVISO] " + msgValida));
            else if (args.Severity == XmlSeverityType.Error)
                arqValidacao.WriteLine("* " + TirarAcentos("[ERRO] " + msgValida));

            arqValidacao.Close();

            key.Close();
        }

        /// <summary>
        /// Picks the element name from tp: 1 checks the first NFe element, 2 the first envEvento;
        /// false when no such element exists, and only the first match is verified.
        /// </summary>
        public static bool ValidaAssinatura(string fileNFe, int tp)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Whitespace must stay exactly as in the file, otherwise the canonical form changes
            // and the digest no longer matches.
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.Load(fileNFe);

            string chave = string.Empty;
            if (tp == 1)
                chave = "NFe";
            else if (tp == 2)
                chave = "envEvento";

            if (xmlDoc.GetElementsByTagName(chave).Count != 0)
                return CheckSignatureNFe(xmlDoc.GetElementsByTagName(chave));
            else
                return false;
        }

        /// <summary>
        /// Copies the first element's outer XML into its own document so the signature is checked
        /// against that subtree alone, then loads its first Signature element. The key comes from
        /// the first KeyInfo clause, which must be KeyInfoX509Data holding at least one
        /// certificate, or the enumeration, cast or index throws; the result is whether the
        /// signature verifies with that certificate's public key.
        /// </summary>
        private static bool CheckSignatureNFe(XmlNodeList tagVal)
        {
            var retSign = tagVal[0].OuterXml;
            XmlDocument xmlDocAssinado = new XmlDocument();
            xmlDocAssinado.PreserveWhitespace = true;
            xmlDocAssinado.LoadXml(retSign);

            SignedXml signedXml = new SignedXml(xmlDocAssinado);
            XmlNodeList nodeList = xmlDocAssinado.GetElementsByTagName("Signature");
            if (nodeList.Count == 0)
                return false;

            signedXml.LoadXml((XmlElement)nodeList[0]);
            var clausulas = signedXml.KeyInfo.GetEnumerator();
            clausulas.MoveNext();
            var keyInfoData = (KeyInfoX509Data)clausulas.Current;
            var x509Certificate = (X509Certificate2)keyInfoData.Certificates[0];
            return signedXml.CheckSignature(x509Certificate.PublicKey.Key);
        }

        /// <summary>
        /// UTF-8 bytes go through gzip into a memory stream and come out as Base64 text;
        /// DescomprimirGzipBase64 reverses it.
        /// </summary>
        public string ComprimirXmlGzipParaBase64(string conteudoXml)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(conteudoXml);
            using (var ms = new MemoryStream())
            {
                // leaveOpen true keeps ms usable after gzip is disposed; gzip must be closed
                // before ToArray, because disposal writes the last compressed block and the
                // trailer, and reading earlier yields truncated data.
                using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Inverse of ComprimirXmlGzipParaBase64: null or empty input gives null, invalid Base64
        /// throws FormatException and data that is not gzip throws InvalidDataException.
        /// </summary>
        public string DescomprimirGzipBase64(string inputBase64)
        {
            if (string.IsNullOrEmpty(inputBase64)) return null;

            byte[] data = Convert.FromBase64String(inputBase64);
            using (var originalMs = new MemoryStream(data))
            {
                using (var gzip = new GZipStream(originalMs, CompressionMode.Decompress))
                {
                    using (var destinationMs = new MemoryStream())
                    {
                        gzip.CopyTo(destinationMs);
                        return Encoding.UTF8.GetString(destinationMs.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Accepts gzip data wrapped in Base64 either once or twice, and always returns the
        /// decompressed text as UTF-8.
        /// </summary>
        public string DescompactarGzipBase64(string entradaBase64)
        {
            try
            {
                byte[] bytesDecodificados = Convert.FromBase64String(entradaBase64);
                string textoDecodificado = Encoding.UTF8.GetString(bytesDecodificados);

                // Se for a segunda camada, repetimos o processo
                if (textoDecodificado.Trim().StartsWith("H4sI"))
                {
                    return DescompactarBytes(Convert.FromBase64String(textoDecodificado));
                }

                return DescompactarBytes(bytesDecodificados);
            }
            catch (Exception ex)
            {
                // Any failure, including invalid Base64 at either layer or bad gzip data, is
                // rethrown as Exception whose message starts with 'Erro ao processar: ' and whose
                // inner exception is the original.
                throw new Exception("Erro ao processar: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Shared gunzip step for DescompactarGzipBase64: decompresses the whole stream and reads
        /// the result as UTF-8 text.
        /// </summary>
        private static string DescompactarBytes(byte[] bytesGzip)
        {
            using (var originalMs = new MemoryStream(bytesGzip))
            {
                using (var gzip = new GZipStream(originalMs, CompressionMode.Decompress))
                {
                    using (var destinationMs = new MemoryStream())
                    {
                        gzip.CopyTo(destinationMs);
                        return Encoding.UTF8.GetString(destinationMs.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Ensures the folder exists, creating missing parent folders too; returns false only when
        /// checking or creating threw, for example on an invalid path or missing permission.
        /// </summary>
        public bool Diretorio(string pathDiretorio)
        {
            try
            {
                if (!Directory.Exists(pathDiretorio))
                    Directory.CreateDirectory(pathDiretorio);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>  
        /// Retorna o valor de uma tag  
        /// </summary>  
        /// <param name="xml">XML</param>  
        /// <param name="tag">tag a ser encontrada</param>  
        /// <returns>conteúdo da tag</returns>  
        public string RetornaValorTag(string xml, string tag)
        {
            // Example: tag 'chave' on '<chave Id="x">  123 </chave>' returns '123'; \b keeps
            // 'chave' from matching '<chaveAcesso>', the lazy group stops at the first closing
            // tag, and Singleline lets content span lines. A prefixed element such as '<ns:chave>'
            // is not matched, and with no match Groups[1].Value is empty, so an empty string comes
            // back.
            var padrao = "<" + tag + "\\b[^>]*>(.*?)</" + tag + ">";
            Regex rg = new Regex(padrao, RegexOptions.Singleline);
            return rg.Match(xml).Groups[1].Value.Trim();
        }

        /// <summary>
        /// Replaces each precomposed accented a, e, i, o, u or c listed below, in upper or lower
        /// case, with its plain letter and copies every other character unchanged; for example
        /// 'Posição' becomes 'Posicao'. Comparisons are per char, so a letter written as a base
        /// plus a combining mark is left as it is, and a null text throws on Length.
        /// </summary>
        public string TirarAcentos(string texto)
        {
            string newText = "";
            for (int i = 0; i < texto.Length; i++)
            {
                if (texto[i].ToString() == "ã")
                {
                    newText = newText + "a";
                }
                else if (texto[i].ToString() == "á")
                {
                    newText = newText + "a";
                }
                else if (texto[i].ToString() == "à")
                {
                    newText = newText + "a";
                }
                else if (texto[i].ToString() == "â")
                {
                    newText = newText + "a";
                }
                else if (texto[i].ToString() == "ä")
                {
                    newText = newText + "a";
                }
                else if (texto[i].ToString() == "é")
                {
                    newText = newText + "e";
                }
                else if (texto[i].ToString() == "è")
                {
                    newText = newText + "e";
                }
                else if (texto[i].ToString() == "ê")
                {
                    newText = newText + "e";
                }
                else if (texto[i].ToString() == "ë")
                {
                    newText = newText + "e";
                }
                else if (texto[i].ToString() == "í")
                {
                    newText = newText + "i";
                }
                else if (texto[i].ToString() == "ì")
                {
                    newText = newText + "i";
                }
                else if (texto[i].ToString() == "ï")
                {
                    newText = newText + "i";
                }
                else if (texto[i].ToString() == "õ")
                {
                    newText = newText + "o";
                }
                else if (texto[i].ToString() == "ó")
                {
                    newText = newText + "o";
                }
                else if (texto[i].ToString() == "ò")
                {
                    newText = newText + "o";
                }
                else if (texto[i].ToString() == "ö")
                {
                    newText = newText + "o";
                }
                else if (texto[i].ToString() == "ú")
                {
                    newText = newText + "u";
                }
                else if (texto[i].ToString() == "ù")
                {
                    newText = newText + "u";
                }
                else if (texto[i].ToString() == "ü")
                {
                    newText = newText + "u";
                }
                else if (texto[i].ToString() == "ç")
                {
                    newText = newText + "c";
                }
                else if (texto[i].ToString() == "Ã")
                {
                    newText = newText + "A";
                }
                else if (texto[i].ToString() == "Á")
                {
                    newText = newText + "A";
                }
                else if (texto[i].ToString() == "À")
                {
                    newText = newText + "A";
                }
                else if (texto[i].ToString() == "Â")
                {
                    newText = newText + "A";
                }
                else if (texto[i].ToString() == "Ä")
                {
                    newText = newText + "A";
                }
                else if (texto[i].ToString() == "É")
                {
                    newText = newText + "E";
                }
                else if (texto[i].ToString() == "È")
                {
                    newText = newText + "E";
                }
                else if (texto[i].ToString() == "Ê")
                {
                    newText = newText + "E";
                }
                else if (texto[i].ToString() == "Ë")
                {
                    newText = newText + "E";
                }
                else if (texto[i].ToString() == "Í")
                {
                    newText = newText + "I";
                }
                else if (texto[i].ToString() == "Ì")
                {
                    newText = newText + "I";
                }
                else if (texto[i].ToString() == "Ï")
                {
                    newText = newText + "I";
                }
                else if (texto[i].ToString() == "Õ")
                {
                    newText = newText + "O";
                }
                else if (texto[i].ToString() == "Ó")
                {
                    newText = newText + "O";
                }
                else if (texto[i].ToString() == "Ò")
                {
                    newText = newText + "O";
                }
                else if (texto[i].ToString() == "Ö")
                {
                    newText = newText + "O";
                }
                else if (texto[i].ToString() == "Ú")
                {
                    newText = newText + "U";
                }
                else if (texto[i].ToString() == "Ù")
                {
                    newText = newText + "U";
                }
                else if (texto[i].ToString() == "Ü")
                {
                    newText = newText + "U";
                }
                else if (texto[i].ToString() == "Ç")
                {
                    newText = newText + "C";
                }
                else
                {
                    newText = newText + texto[i].ToString();

                }
            }
            return newText;
        }

        /// <summary>
        /// Returns one of three kinds of string, which callers must tell apart by content: a
        /// not-found message when the file is missing, AssinaturaDigital's mensagemResultado when
        /// Assinar does not return '0', or, on success, the path of the signed copy.
        /// </summary>
        public string AssinarXML(string pathPrincipal, string pathArquivo, X509Certificate2 X509Cert, string tagUri, string NumeroRPS)
        {
            if (!File.Exists(pathArquivo))
                return "Arquivo inexistente!\r\n" + pathArquivo;

            AssinaturaDigital assDig = new AssinaturaDigital();
            StreamReader oSR = File.OpenText(pathArquivo);
            string arqLoad = oSR.ReadToEnd();
            oSR.Close();

            if (assDig.Assinar(arqLoad, tagUri, X509Cert) == "0")
            {
                string caminho = pathPrincipal + @"\nfseNacional\arquivos\assinados";
                // Takes the text after the last backslash minus its final four characters, so
                // 'C:\x\dps123.xml' gives 'dps123'; a file name shorter than four characters gives
                // a negative length and Substring throws.
                string name = pathArquivo.Substring(pathArquivo.LastIndexOf(@"\") + 1, pathArquivo.Length - 4 - (pathArquivo.LastIndexOf(@"\") + 1)).Trim();
                string file = string.Empty;

                // Both the assinados folder and a subfolder named by the two-digit month followed
                // by the four-digit year of the current time are created if missing; if either
                // fails, nothing is written and the returned path is empty.
                if (Diretorio(caminho) && Diretorio(caminho + @"\" + string.Format("{00:MMyyyy}", DateTime.Now)))
                {
                    // An earlier signed copy with the same name in this month's folder is
                    // replaced.
                    if (File.Exists(caminho + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + name + "-assinado.xml"))
                        File.Delete(caminho + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + name + "-assinado.xml");

                    StreamWriter SW_SALVAR = File.CreateText(caminho + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + name + "-assinado.xml");
                    // XMLStringAssinado holds the signed text produced by the successful Assinar
                    // call above.
                    SW_SALVAR.Write(assDig.XMLStringAssinado);
                    SW_SALVAR.Close();
                    SW_SALVAR.Dispose();

                    file = caminho + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + name + "-assinado.xml";
                }

                return file;
            }

            return assDig.mensagemResultado;
        }

        /// <summary>
        /// Same signing as AssinarXML but on XML text already in memory: returns the signed XML
        /// when Assinar returns '0', otherwise AssinaturaDigital's message, so callers must tell
        /// the two apart by content.
        /// </summary>
        public string AssinarXMLSubstituido(string arqXmlLoad, X509Certificate2 X509Cert, string tagUri, string TagName)
        {
            AssinaturaDigital assDig = new AssinaturaDigital();

            if (assDig.Assinar(arqXmlLoad, tagUri, X509Cert) == "0")
            {
                return assDig.XMLStringAssinado;
            }

            return assDig.mensagemResultado;
        }

        /// <summary>
        /// Overload that takes the element name directly; it verifies only the first element with
        /// that name and returns false when none exists.
        /// </summary>
        public static bool ValidaAssinatura(string arquivoXML, string tag)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.Load(arquivoXML);

            if (xmlDoc.GetElementsByTagName(tag).Count != 0)
                return CheckSignatureNFSe(xmlDoc.GetElementsByTagName(tag));
            else
                return false;
        }

        /// <summary>
        /// Same steps as CheckSignatureNFe: isolate the element, take its first Signature and
        /// verify it with the first certificate of the first KeyInfo clause.
        /// </summary>
        private static bool CheckSignatureNFSe(XmlNodeList tagVal)
        {
            var retSign = tagVal[0].OuterXml;
            XmlDocument xmlDocAssinado = new XmlDocument();
            xmlDocAssinado.PreserveWhitespace = true;
            xmlDocAssinado.LoadXml(retSign);

            SignedXml signedXml = new SignedXml(xmlDocAssinado);
            XmlNodeList nodeList = xmlDocAssinado.GetElementsByTagName("Signature");
            if (nodeList.Count == 0)
                return false;

            signedXml.LoadXml((XmlElement)nodeList[0]);
            var clausulas = signedXml.KeyInfo.GetEnumerator();
            clausulas.MoveNext();
            var keyInfoData = (KeyInfoX509Data)clausulas.Current;
            var x509Certificate = (X509Certificate2)keyInfoData.Certificates[0];
            return signedXml.CheckSignature(x509Certificate.PublicKey.Key);
        }

        /// <summary>
        /// Reads the file at the given path with an XmlSerializer whose root element is T's class
        /// name in the fixed namespace set below, so the file's root must match both or Deserialize
        /// throws InvalidOperationException; the reader is closed in every case and exceptions
        /// propagate unchanged.
        /// </summary>
        public T DeserializarObjeto<T>(string file) where T : new()
        {
            T report = new T();
            XmlRootAttribute xRoot = new XmlRootAttribute();
            xRoot.ElementName = report.GetType().Name;
            xRoot.Namespace = "http://www.abrasf.org.br/nfse.xsd";

            XmlSerializer mySerializer = new XmlSerializer(typeof(T), xRoot);

            StreamReader textReader = new StreamReader(file);
            try
            {
                report = (T)mySerializer.Deserialize(textReader);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (textReader != null) textReader.Close();
            }

            return report;
        }

        /// <summary>
        /// Uses the default root, T's name with no overridden namespace; because the output goes to
        /// a StringWriter, the XML declaration states utf-16 as the encoding.
        /// </summary>
        public string SerializarObjeto<T>(T retorno) where T : new()
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(T));

            StringWriter textWriter = new StringWriter();
            mySerializer.Serialize(textWriter, retorno);

            return textWriter.ToString();
        }

    }
}

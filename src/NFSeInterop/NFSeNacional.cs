/*
 * Exposes to COM callers a set of operations on the national NFS-e API: submitting a DPS,
 * registering a cancellation event, querying a DPS, an NFS-e or its cancellation event, and
 * decoding a compressed NFS-e, each returning a JSON string built by concatenation. Outgoing XML
 * goes through AssinarXml (XML-DSig RSA-SHA256 using the certificate found by thumbprint), then
 * CompactarParaBase64, and is posted inside a one-field JSON body. Responses go the other way
 * through valueJson and DescompactarDeBase64, and selected XML nodes are copied into the result.
 * Every network call finds the client certificate with ObterCertificado, passes its URL through
 * UrlServico and sets the process-wide ServicePointManager options first. The ambiente value "1"
 * selects production hosts and any other value the restricted-production hosts, and each public
 * method catches exceptions and reports them as JSON instead of throwing to the COM caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Runtime.InteropServices;

namespace NFSeInterop
{
    /// <summary>
    /// ComVisible with a fixed Guid keeps the COM identity of the class the same across
    /// registrations, and ClassInterfaceType.None means COM clients reach the methods only through
    /// INfseNacional, whose explicit implementations at the end of the class forward here.
    /// </summary>
    [ComVisible(true)]
    [Guid("A7C7C902-1D8E-47D3-B0D1-58C99A4CF28A")]
    [ClassInterface(ClassInterfaceType.None)]
    public class NfseNacional : INfseNacional
    {
        private const bool ASSINAR_CANCELAMENTO = false;
        /// <summary>
        /// Sends a GET for the cancellation event of chave and reports selected envelope fields.
        /// Success requires HTTP 200 and a non-empty arquivoXml field, but only the presence of
        /// that field is checked; its compressed content is not decoded or returned.
        /// </summary>
        public string ConsultarCancelamento(string chave, string thumbprint, string ambiente)
        {
            try
            {
                var cert = ObterCertificado(thumbprint);
                if (cert == null)
                    return "{\"erro\":\"Certificado não encontrado\"}";

                // chave is placed into the path as given; ambiente "1" picks the production host,
                // and anything else, including null, picks the restricted-production host.
                string url = ambiente == "1"
                    ? $"https://sefin.nfse.gov.br/sefinnacional/nfse/{chave}/eventos/101101/001"
                    : $"https://sefin.producaorestrita.nfse.gov.br/SefinNacional/nfse/{chave}/eventos/101101/001";

                // ServicePointManager settings are static and apply to every later request in the
                // process; setting them on each call means this request sees them whatever else in
                // the process changed them.
                ServicePointManager.Expect100Continue = true;
                // Restricts the process to TLS 1.2; the empty catch lets the call go on with the
                // protocols already configured if the runtime rejects the value.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }

                // UrlServico may swap the scheme and host for NFSE_URL_BASE; the certificate is
                // attached for TLS client authentication.
                var req = (HttpWebRequest)WebRequest.Create(UrlServico(url));
                req.Method = "GET";
                req.Accept = "application/json";
                req.ClientCertificates.Add(cert);
                // HttpWebRequest.Timeout is in milliseconds, so 620000 is 620 seconds, against
                // 120000 (120 seconds) in the other network calls.
                req.Timeout = 620000;

                string retorno = "";
                int statusHttp = 0;

                // GetResponse throws WebException for error statuses such as 400 or 404, so only
                // success codes reach the status check below, and error bodies are read in the
                // WebException handler.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    statusHttp = (int)resp.StatusCode;
                    retorno = reader.ReadToEnd();
                }

                if (statusHttp == 200)
                {
                    // A API devolve JSON, não XML. O GZip B64 fica dentro do campo "arquivoXml".
                    string b64 = valueJson(retorno, "arquivoXml");
                    // valueJson returns an empty string both when the field is absent and when its
                    // value is not a quoted string.
                    if (string.IsNullOrEmpty(b64))
                        return "{\"status\":500,\"error\":\"Retorno sem campo arquivoXml\"}";

                    // These values come from the JSON envelope, not from the compressed XML.
                    string ChaveAcesso = valueJson(retorno, "chaveAcesso");
                    string VersaoAplicativo = valueJson(retorno, "versaoAplicativo");
                    string dataHoraProcessamento = valueJson(retorno, "dataHoraProcessamento");
                    String sTipo = "Consulta Cancelamento";

                    // status is written as a JSON string, for example "200", while the error
                    // objects built by some branches use a bare number.
                    string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + statusHttp + "\",\"TipoAmbiente\":\"" + ambiente
                                + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                                + "\",\"ChaveAcesso\":\"" + ChaveAcesso + "\"}";

                    return saida;
                }
                else
                {
                    // Any other success code returns the raw response body placed unquoted after
                    // "body", so this result parses as JSON only when the body itself does.
                    return "{\"status\": 404, \"body\":" + retorno + "}";
                }
            }
            catch (WebException wex)
            {
                string respErro = "";
                // Only a server answer carries a Response; timeouts and connection failures leave
                // respErro empty, so every field extracted below is an empty string. Failures
                // while reading the error body are ignored.
                try { if (wex.Response != null) { using (var sr = new StreamReader(wex.Response.GetResponseStream())) respErro = sr.ReadToEnd(); } } catch { }

                // valueJson searches with a case-sensitive IndexOf, so these lowercase keys match
                // only lowercase names in the error body.
                string VersaoAplicativo = valueJson(respErro, "versaoAplicativo");
                string dataHoraProcessamento = valueJson(respErro, "dataHoraProcessamento");

                string codigo = valueJson(respErro, "codigo");
                string mensagem = valueJson(respErro, "mensagem");
                string descricao = valueJson(respErro, "descricao");
                string complemento = valueJson(respErro, "complemento");

                // The error object reports status "404" whatever HTTP code the server actually
                // returned.
                string cStat = "404";
                String sTipo = "Consulta cancelamento";

                string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + cStat + "\",\"TipoAmbiente\":\"" + ambiente
                               + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                               + "\",\"mensagem\": \"" + mensagem + "\",\"codigo\": \"" + codigo + "\",\"descricao\": \"" + descricao
                               + "\",\"complemento\": \"" + complemento + "\"}";
                return saida;
            }
            catch (Exception ex)
            {
                // Double quotes in the message become single quotes so the message stays inside
                // the JSON string literal.
                return "{\"erro\":\"" + ex.Message.Replace("\"", "'") + "\"}";
            }

        }

        /// <summary>
        /// Builds a pedRegEvento XML for chave, signs it, gzips and base64-encodes it and posts it
        /// to the events path. On HTTP 201 it decodes the returned event XML and reports its dhProc
        /// together with the full XML; cVersão becomes the verAplic element.
        /// </summary>
        public string EnviarCancelamento(string Chave, string thumbprint, string ambiente, string cMotivo, string xMotivo, string cVersão)
        {

            try
            {
                // Takes the 14 characters starting at index 9 of Chave; a Chave shorter than 23
                // characters makes Substring throw ArgumentOutOfRangeException, which the general
                // handler turns into a status "400" object.
                string cnpjAutor = Chave.Substring(9, 14);
                // Local time with its UTC offset from the zzz specifier, for example ending in
                // -03:00 on a machine at UTC-3.
                string dhEvento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                // The Id attribute, "PRE" + Chave + "101101", is what AssinarXml finds through its
                // [@Id] lookup and references as "#" + Id. Only xMotivo is escaped here; ambiente,
                // cVersão, cMotivo and Chave are inserted as given, so they must not contain XML
                // special characters.
                string xmlCanc = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "<pedRegEvento xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.01\">" + "<infPedReg  Id=\"PRE" + Chave + "101101\">" + "<tpAmb>" + ambiente + "</tpAmb>" + "<verAplic>" + cVersão + "</verAplic>" + "<dhEvento>" + dhEvento + "</dhEvento>" + "<CNPJAutor>" + cnpjAutor + "</CNPJAutor>" + "<chNFSe>" + Chave + "</chNFSe>" + "<e101101>" + "<xDesc>Cancelamento de NFS-e</xDesc>" + "<cMotivo>" + cMotivo + "</cMotivo>" + "<xMotivo>" + System.Security.SecurityElement.Escape(xMotivo) + "</xMotivo>" + "</e101101>" + "</infPedReg>" + "</pedRegEvento>";
                // AssinarXml does its own certificate lookup and throws when the certificate is
                // missing, so that case reaches the general handler as status "400" before the
                // null check below is ever reached.
                string signed = AssinarXml(xmlCanc, thumbprint);
                string gZipB64Enviar = CompactarParaBase64(signed);
                string body = "{\"pedidoRegistroEventoXmlGZipB64\":\"" + gZipB64Enviar + "\"}";


                bool bGravarXML = true;
                // The file written is xmlCanc, the request before signing, not the signed text
                // that is sent.
                if (bGravarXML) { GravarXml(xmlCanc, "Cancelamento_Enviado"); }
                string url = ambiente == "1" ? "https://sefin.nfse.gov.br/sefinnacional/nfse/" + Chave + "/eventos" : "https://sefin.producaorestrita.nfse.gov.br/sefinnacional/nfse/" + Chave + "/eventos";

                var cert = ObterCertificado(thumbprint);
                if (cert == null)
                    return "{\"status\":500,\"error\":\"Certificado não encontrado\"}";

                ServicePointManager.Expect100Continue = true;
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }

                var req = (HttpWebRequest)WebRequest.Create(UrlServico(url));
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.ClientCertificates.Add(cert);
                // 120000 milliseconds, that is two minutes.
                req.Timeout = 120000;

                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                // ContentLength counts bytes, not characters: UTF-8 needs two bytes for a
                // character such as "ã", so using body.Length would undercount.
                req.ContentLength = bodyBytes.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(bodyBytes, 0, bodyBytes.Length);
                }

                string resposta;
                string saida = "";
                int statusHttp = 0;

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    resposta = reader.ReadToEnd();
                    statusHttp = (int)resp.StatusCode;
                }

                // Only 201 fills saida; any other success code skips this block and the method
                // returns an empty string.
                if (statusHttp == 201)
                {
                    string EventoxmlGZipB64 = valueJson(resposta, "eventoXmlGZipB64");
                    // Any failure to decode the field or parse the XML below goes to the general
                    // Exception handler and comes back as status "400".
                    string retXml = DescompactarDeBase64(EventoxmlGZipB64);
                    string chaveAcesso = valueJson(resposta, "chaveAcesso");
                    string VersaoAplicativo = valueJson(resposta, "versaoAplicativo");

                    GravarXml(retXml, "07_XML_Cancelamento_Decodificado");

                    var doc = new XmlDocument();
                    doc.LoadXml(retXml);
                    var ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("nf", "http://www.sped.fazenda.gov.br/nfse");

                    string dhProc = "";
                    // The nf prefix maps to the namespace of the returned event; if the dhProc
                    // node is absent, dhProc stays empty.
                    var nDataEH = doc.SelectSingleNode("//nf:evento/nf:infEvento/nf:dhProc", ns);
                    if (nDataEH != null) dhProc = nDataEH.InnerText;
                    string sTipo = "Cancelamento";
                    // ChaveAcesso is the Chave argument. Double quotes in the XML, such as those
                    // around attribute values, become single quotes so the XML fits inside one
                    // JSON string.
                    saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + statusHttp + "\",\"TipoAmbiente\":\"" + ambiente
                        + "\",\"dhProc\":\"" + dhProc + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"chaveAcesso\":\"" + Chave + "\",\"xml\":\"" + retXml.Replace("\"", "'") + "\"}";
                }
                return saida;
            }
            catch (WebException wex)
            {
                String respErro = "";
                string dataHoraProcessamento = "";

                // Same pattern as the query handlers: the body is read only when the server
                // answered, and otherwise every extracted field is empty.
                try { if (wex.Response != null) { using (var sr = new StreamReader(wex.Response.GetResponseStream())) respErro = sr.ReadToEnd(); } } catch { }
                string VersaoAplicativo = valueJson(respErro, "versaoAplicativo");
                dataHoraProcessamento = valueJson(respErro, "dataHoraProcessamento");
                string Codigo = valueJson(respErro, "codigo");
                string Mensagem = valueJson(respErro, "mensagem");
                string Descricao = valueJson(respErro, "descricao");
                string Complemento = valueJson(respErro, "complemento");

                // Error objects from this method carry status "400" whatever the actual HTTP code.
                String cStat = "400";
                string sTipo = "Cancelamento";

                string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + cStat + "\",\"TipoAmbiente\":\"" + ambiente
                        + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                        + "\",\"ChaveAcesso\":\"" + Chave + "\",\"mensagem\": \"" + Mensagem + "\",\"codigo\": \"" + Codigo + "\",\"descricao\": \"" + Descricao
                        + "\",\"complemento\": \"" + Complemento + "\"}";

                return saida;
            }
            catch (Exception ex)
            {
                String respErro = "";

                // ex.Message is plain text, so the lookups below find something only if the
                // message happens to contain a key name followed by a colon; with capitalized keys
                // such as "Codigo" they match only that exact case.
                try { if (ex.Message != null) { respErro = ex.Message; } } catch { }
                string VersaoAplicativo = valueJson(respErro, "versaoAplicativo");
                string dataHoraProcessamento = valueJson(respErro, "dataHoraProcessamento");
                string Codigo = valueJson(respErro, "Codigo");
                string Mensagem = valueJson(respErro, "Mensagem");
                string Descricao = valueJson(respErro, "Descricao");
                string Complemento = valueJson(respErro, "Complemento");

                String cStat = "400";
                string sTipo = "Cancelamento";

                string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + cStat + "\",\"TipoAmbiente\":\"" + ambiente
                        + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                        + "\",\"ChaveAcesso\":\"" + Chave + "\",\"mensagem\": \"" + Mensagem + "\",\"codigo\": \"" + Codigo + "\",\"descricao\": \"" + Descricao
                        + "\",\"complemento\": \"" + Complemento + "\"}";
                return saida;
            }
        }
        /// <summary>
        /// Signs the caller's DPS XML as given, posts it gzipped and base64-encoded, then decodes
        /// nfseXmlGZipB64 from the answer and copies nNFSe, cStat, dhProc and nDFSe into the
        /// result. Intermediate XML is logged at three points through GravarXml.
        /// </summary>
        public string EnviarDPS(string xmlEnviarDPS, string thumbprint, string ambiente)
        {
            try
            {
                GravarXml(xmlEnviarDPS, "01_DPS_Recebido");

                // xmlEnviarDPS must contain an element with a non-empty Id attribute, or
                // AssinarXml throws and the general handler answers with status "400".
                string signed = AssinarXml(xmlEnviarDPS, thumbprint);
                GravarXml(signed, "02_DPS_Assinado");

                string gzipB64Enviar = CompactarParaBase64(signed);

                string body = "{\"dpsXmlGZipB64\":\"" + gzipB64Enviar + "\"}";

                // Unlike the other calls, the DPS is posted to the bare nfse path with no key
                // appended.
                string url = ambiente == "1" ? "https://sefin.nfse.gov.br/sefinnacional/nfse" : "https://sefin.producaorestrita.nfse.gov.br/sefinnacional/nfse";

                var cert = ObterCertificado(thumbprint);
                if (cert == null)
                    return "{\"status\":500,\"error\":\"Certificado não encontrado\"}";

                ServicePointManager.Expect100Continue = true;
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }

                var req = (HttpWebRequest)WebRequest.Create(UrlServico(url));
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.ClientCertificates.Add(cert);
                req.Timeout = 120000;

                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                req.ContentLength = bodyBytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bodyBytes, 0, bodyBytes.Length);

                string retorno;
                int statusHttp = 0;

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    statusHttp = (int)resp.StatusCode;
                    retorno = reader.ReadToEnd();
                }

                // Fields are extracted before the status is checked, so on a success code other
                // than 201 a missing nfseXmlGZipB64 yields the status 500 message below rather
                // than the raw body.
                string gZipB64 = valueJson(retorno, "nfseXmlGZipB64");
                string chaveAcesso = valueJson(retorno, "chaveAcesso");
                string VersaoAplicativo = valueJson(retorno, "versaoAplicativo");

                if (string.IsNullOrEmpty(gZipB64))
                    return "{\"status\":500,\"error\":\"Retorno sem campo nfseXmlGZipB64\"}";

                // Decompression and LoadXml also run before the status check; invalid base64, gzip
                // data or XML throws into the general handler.
                string xmlDentro = DescompactarDeBase64(gZipB64);

                GravarXml(xmlDentro, "03_DPS_Decodificada");

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlDentro);
                var nssDPS = new XmlNamespaceManager(xmlDoc.NameTable);
                nssDPS.AddNamespace("nf", "http://www.sped.fazenda.gov.br/nfse");

                string saida = "";
                string nNFSe = "";
                string cStat = "";
                string dhProc = "";
                string nDFSe = "";

                if (statusHttp == 201)
                {
                    // Each of the four lookups leaves its variable empty when the node is absent,
                    // so a partial NFS-e still produces output.
                    var xml = xmlDoc.SelectSingleNode("//nf:NFSe/nf:infNFSe/nf:nNFSe", nssDPS);
                    if (xml != null) nNFSe = xml.InnerText;

                    xml = xmlDoc.SelectSingleNode("//nf:NFSe/nf:infNFSe/nf:cStat", nssDPS);
                    if (xml != null) cStat = xml.InnerText;

                    xml = xmlDoc.SelectSingleNode("//nf:NFSe/nf:infNFSe/nf:dhProc", nssDPS);
                    if (xml != null) dhProc = xml.InnerText;

                    xml = xmlDoc.SelectSingleNode("//nf:NFSe/nf:infNFSe/nf:nDFSe", nssDPS);
                    if (xml != null) nDFSe = xml.InnerText;

                    string sTipo = "Enviar DPS";
                    saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + statusHttp + "\",\"nNFSe\":\"" + nNFSe + "\",\"cStat\":\"" + cStat
                               + "\",\"dhProc\":\"" + dhProc + "\",\"nDFSe\":\"" + nDFSe + "\"," + "\"TipoAmbiente\":\"" + ambiente + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo
                               + "\",\"chaveAcesso\":\"" + chaveAcesso + "\",\"xml\":\"" + xmlDentro.Replace("\"", "'") + "\"}";
                }
                // A success code other than 201 returns the raw body with status 400, placed
                // unquoted after "body".
                if (statusHttp == 201)
                {
                    return saida;
                }
                else
                {
                    return "{\"status\": 400, \"body\":" + retorno + "}";
                }
            }
            catch (WebException wex)
            {
                string bodyErro = "";
                try { if (wex.Response != null) { using (var sr = new StreamReader(wex.Response.GetResponseStream())) bodyErro = sr.ReadToEnd(); } } catch { }

                string VersaoAplicativo = valueJson(bodyErro, "versaoAplicativo");
                string dataHoraProcessamento = valueJson(bodyErro, "dataHoraProcessamento");
                // These capitalized keys differ from the lowercase ones used by the query
                // handlers, and valueJson matches case-sensitively.
                string Codigo = valueJson(bodyErro, "Codigo");
                string Mensagem = valueJson(bodyErro, "Mensagem");
                string Descricao = valueJson(bodyErro, "Descricao");
                string Complemento = valueJson(bodyErro, "Complemento");

                String cStat = "400";
                string sTipo = "Enviar DPS wex";

                string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + cStat + "\",\"TipoAmbiente\":\"" + ambiente
                        + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                        + "\",\"mensagem\": \"" + Mensagem + "\",\"codigo\": \"" + Codigo + "\",\"descricao\": \"" + Descricao
                        + "\",\"complemento\": \"" + Complemento + "\",\"geral\": \"" + HttpUtility.JavaScriptStringEncode(bodyErro + wex) + "\"}";

                return saida;
            }
            catch (Exception ex)
            {
                String bodyErro = "";

                try { if (ex.Message != null) { bodyErro = ex.Message; } } catch { }
                string VersaoAplicativo = valueJson(bodyErro, "versaoAplicativo");
                string dataHoraProcessamento = valueJson(bodyErro, "dataHoraProcessamento");
                string Codigo = valueJson(bodyErro, "Codigo");
                string Descricao = valueJson(bodyErro, "Descricao");
                string Complemento = valueJson(bodyErro, "Complemento");

                String cStat = "400";
                string sTipo = "Enviar DPS ex";
                string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + cStat + "\",\"TipoAmbiente\":\"" + ambiente
                        + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                        + "\",\"mensagem\": \"" + HttpUtility.JavaScriptStringEncode(ex.ToString()) + "\",\"codigo\": \"" + Codigo + "\",\"descricao\": \"" + Descricao
                        + "\",\"complemento\": \"" + Complemento + "\","
                        + "\"geral\": \"" + HttpUtility.JavaScriptStringEncode(ex.ToString()) + "\"}";
                return saida;
            }
        }
        /// <summary>
        /// Finds the first occurrence of field anywhere in the text, case-sensitively, skips to the
        /// next colon, skips spaces and quotes, and returns everything up to the next double quote.
        /// Example: for {"chaveAcesso":"ABC"} the field is found at 2, the colon at 14, i moves
        /// from 15 past the quote to 16, the closing quote is at 19, and Substring(16, 3) gives
        /// "ABC". A match at index 0, a missing field, or a null input (caught) all give "".
        /// </summary>
        private static string valueJson(string jsonRetorno, string field)
        {
            try
            {
                var p = jsonRetorno.IndexOf(field);
                if (p > 0)
                {
                    int i = jsonRetorno.IndexOf(":", p) + 1; while (i < jsonRetorno.Length && (jsonRetorno[i] == ' ' || jsonRetorno[i] == '"')) { i++; }
                    int f = jsonRetorno.IndexOf("\"", i);
                    // If no closing quote follows, or it sits at i itself, the result is empty.
                    if (f > i) return jsonRetorno.Substring(i, f - i);
                }
                return "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Sends a GET for the DPS identified by idDps and, on HTTP 200, reports chaveAcesso,
        /// versaoAplicativo and dataHoraProcessamento from the JSON envelope; no XML is decoded
        /// here.
        /// </summary>
        public String ConsultarDPS(string idDps, string thumbprint, string ambiente)
        {
            try
            {
                var cert = ObterCertificado(thumbprint);
                if (cert == null)
                    return "{\"erro\":\"Certificado não encontrado\"}";

                // idDps is appended to the path as given.
                string url = ambiente == "1"
                    ? "https://sefin.nfse.gov.br/sefinnacional/dps/" + idDps
                    : "https://sefin.producaorestrita.nfse.gov.br/sefinnacional/dps/" + idDps;

                ServicePointManager.Expect100Continue = true;
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }

                var req = (HttpWebRequest)WebRequest.Create(UrlServico(url));
                req.Method = "GET";
                req.Accept = "application/json";
                req.ClientCertificates.Add(cert);
                req.Timeout = 120000;

                string retorno = "";
                int statusHttp = 0;

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    statusHttp = (int)resp.StatusCode;
                    retorno = reader.ReadToEnd();
                }

                if (statusHttp == 200)
                {
                    string chaveAcesso = valueJson(retorno, "chaveAcesso");
                    string VersaoAplicativo = valueJson(retorno, "versaoAplicativo");
                    string dataHoraProcessamento = valueJson(retorno, "dataHoraProcessamento");
                    String sTipo = "Consulta DPS";

                    string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + statusHttp + "\",\"TipoAmbiente\":\"" + ambiente
                                + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                                + "\",\"ChaveAcesso\":\"" + chaveAcesso + "\"}";

                    return saida;
                }
                else
                {
                    // Success codes other than 200 return the raw body unquoted after "body", with
                    // status 400.
                    return "{\"status\": 400, \"body\":" + retorno + "}";
                }
            }
            catch (WebException wex)
            {
                string respErro = "";
                // Body read only when the server answered; otherwise every extracted field below
                // is empty.
                try { if (wex.Response != null) { using (var sr = new StreamReader(wex.Response.GetResponseStream())) respErro = sr.ReadToEnd(); } } catch { }

                string VersaoAplicativo = valueJson(respErro, "versaoAplicativo");
                string dataHoraProcessamento = valueJson(respErro, "dataHoraProcessamento");

                string codigo = valueJson(respErro, "codigo");
                string mensagem = valueJson(respErro, "mensagem");
                string descricao = valueJson(respErro, "descricao");
                string complemento = valueJson(respErro, "complemento");

                string cStat = "400";
                String sTipo = "Consulta DPS";

                string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + cStat + "\",\"TipoAmbiente\":\"" + ambiente
                               + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                               + "\",\"mensagem\": \"" + mensagem + "\",\"codigo\": \"" + codigo + "\",\"descricao\": \"" + descricao
                               + "\",\"complemento\": \"" + complemento + "\"}";
                return saida;
            }
            catch (Exception ex)
            {
                return "{\"erro\":\"" + ex.Message.Replace("\"", "'") + "\"}";
            }
        }
        /// <summary>
        /// Sends a GET for the NFS-e identified by chave and, on HTTP 200, decodes nfseXmlGZipB64,
        /// logs the XML and reports the same four NFS-e nodes as EnviarDPS plus the envelope fields
        /// and the full XML.
        /// </summary>
        public string ConsultarNFSe(string chave, string thumbprint, string ambiente)
        {
            try
            {
                var cert = ObterCertificado(thumbprint);
                if (cert == null)
                    return "{\"erro\":\"Certificado não encontrado\"}";

                string url = ambiente == "1"
                    ? $"https://sefin.nfse.gov.br/sefinnacional/nfse/{chave}"
                    : $"https://sefin.producaorestrita.nfse.gov.br/sefinnacional/nfse/{chave}";

                ServicePointManager.Expect100Continue = true;
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }

                var req = (HttpWebRequest)WebRequest.Create(UrlServico(url));
                req.Method = "GET";
                req.Accept = "application/json";
                req.ClientCertificates.Add(cert);
                req.Timeout = 120000;

                string retorno = "";
                int statusHttp = 0;

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    statusHttp = (int)resp.StatusCode;
                    retorno = reader.ReadToEnd();
                }

                if (statusHttp == 200)
                {
                    // A API devolve JSON, não XML. O GZip B64 fica dentro do campo "nfseXmlGZipB64".
                    string b64 = valueJson(retorno, "nfseXmlGZipB64");
                    if (string.IsNullOrEmpty(b64))
                        return "{\"status\":500,\"error\":\"Retorno sem campo nfseXmlGZipB64\"}";
                    // Invalid base64 or gzip data throws here and is reported by the general
                    // handler as a plain erro message.
                    string xmlDentro = DescompactarDeBase64(b64);

                    GravarXml(xmlDentro, "09_XML_Consulta_NFSe_Decodificada");

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlDentro);
                    var nsNFSe = new XmlNamespaceManager(xmlDoc.NameTable);
                    nsNFSe.AddNamespace("nf", "http://www.sped.fazenda.gov.br/nfse");
                    string nNFSe = "";
                    string cStat = "";
                    string dhProc = "";
                    string nDFSe = "";

                    // Missing nodes leave their variables empty instead of failing.
                    var xml = xmlDoc.SelectSingleNode("//nf:NFSe/nf:infNFSe/nf:nNFSe", nsNFSe);
                    if (xml != null) nNFSe = xml.InnerText;

                    xml = xmlDoc.SelectSingleNode("//nf:NFSe/nf:infNFSe/nf:cStat", nsNFSe);
                    if (xml != null) cStat = xml.InnerText;

                    xml = xmlDoc.SelectSingleNode("//nf:NFSe/nf:infNFSe/nf:dhProc", nsNFSe);
                    if (xml != null) dhProc = xml.InnerText;

                    xml = xmlDoc.SelectSingleNode("//nf:NFSe/nf:infNFSe/nf:nDFSe", nsNFSe);
                    if (xml != null) nDFSe = xml.InnerText;

                    string chaveAcesso = valueJson(retorno, "chaveAcesso");
                    string VersaoAplicativo = valueJson(retorno, "versaoAplicativo");
                    string dataHoraProcessamento = valueJson(retorno, "dataHoraProcessamento");
                    String sTipo = "Consulta NFSe";

                    // The embedded XML has its double quotes turned into single quotes so it stays
                    // within one JSON string.
                    string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + statusHttp + "\",\"nNFSe\":\"" + nNFSe + "\",\"cStat\":\"" + cStat + "\",\"dhProc\":\"" + dhProc + "\",\"nDFSe\":\"" + nDFSe + "\","
                                 + "\"TipoAmbiente\":\"" + ambiente + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento + "\",\"ChaveAcesso\":\"" + chaveAcesso + "\","
                                 + "\"xml\":\"" + xmlDentro.Replace("\"", "'") + "\"}";

                    return saida;
                }
                else
                {
                    return "{\"status\": 400, \"body\":" + retorno + "}";
                }
            }
            catch (WebException wex)
            {
                string respErro = "";
                // Same error handling as ConsultarDPS, with status "400" in the output.
                try { if (wex.Response != null) { using (var sr = new StreamReader(wex.Response.GetResponseStream())) respErro = sr.ReadToEnd(); } } catch { }

                string VersaoAplicativo = valueJson(respErro, "versaoAplicativo");
                string dataHoraProcessamento = valueJson(respErro, "dataHoraProcessamento");

                string codigo = valueJson(respErro, "codigo");
                string mensagem = valueJson(respErro, "mensagem");
                string descricao = valueJson(respErro, "descricao");
                string complemento = valueJson(respErro, "complemento");

                string cStat = "400";
                String sTipo = "Consulta NFSe";

                string saida = "{\"tipo\":\"" + sTipo + "\",\"status\":\"" + cStat + "\",\"TipoAmbiente\":\"" + ambiente
                               + "\",\"VersaoAplicativo\":\"" + VersaoAplicativo + "\",\"dataHoraProcessamento\": \"" + dataHoraProcessamento
                               + "\",\"mensagem\": \"" + mensagem + "\",\"codigo\": \"" + codigo + "\",\"descricao\": \"" + descricao
                               + "\",\"complemento\": \"" + complemento + "\"}";
                return saida;
            }
            catch (Exception ex)
            {
                return "{\"erro\":\"" + ex.Message.Replace("\"", "'") + "\"}";
            }
        }
        /// <summary>
        /// Decodes a gzip-plus-base64 NFS-e without any network call. On success it returns the XML
        /// text itself, and on failure a JSON object with an erro field, so the caller tells the
        /// two apart by content.
        /// </summary>
        public String DecodificarNFSeXml(string nfseXmlGZipB64)
        {
            try
            {
                string xml = DescompactarDeBase64(nfseXmlGZipB64);
                GravarXml(xml, "03_NFSe_Decodificada");
                return xml;
            }
            catch (Exception ex)
            {
                return "{\"erro\":\"Falha ao decodificar: " + ex.Message.Replace("\"", "'") + "\"}";
            }
        }
        // =================== HELPERS ===================
        private static string DescompactarDeBase64(string base64)
        {
            // Reverses CompactarParaBase64: base64 text to gzip bytes to UTF-8 text. A null input
            // throws ArgumentNullException and invalid base64 FormatException; every caller
            // catches these.
            byte[] bytes = Convert.FromBase64String(base64);
            using (var ms = new MemoryStream(bytes))
            using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
                return reader.ReadToEnd();
        }
        private static string CompactarParaBase64(string xml)
        {
            // The XML is encoded as UTF-8 before compressing, which matches the UTF-8 decoding in
            // DescompactarDeBase64.
            byte[] rawBytes = Encoding.UTF8.GetBytes(xml);
            using (var ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ms.ToArray so its trailer is flushed
                // into ms; reading ms earlier would give incomplete gzip data.
                using (var gzip = new GZipStream(ms, CompressionMode.Compress))
                    gzip.Write(rawBytes, 0, rawBytes.Length);

                return Convert.ToBase64String(ms.ToArray());
            }
        }
        // Com NFSE_URL_BASE definida (por exemplo http://127.0.0.1:8080), o esquema e o host da URL
        // passam a ser os dela; sem ela, a URL fica como está.
        private static string UrlServico(string url)
        {
            string urlBase = Environment.GetEnvironmentVariable("NFSE_URL_BASE");
            return string.IsNullOrEmpty(urlBase) ? url : urlBase.TrimEnd('/') + new Uri(url).PathAndQuery;
        }
        /// <summary>
        /// Returns the first certificate in the personal store whose thumbprint matches, or null; a
        /// null thumbprint returns null before any store is opened.
        /// </summary>
        private static X509Certificate2 ObterCertificado(string thumbprint)
        {

            if (thumbprint == null)
                return null;
            // Example: " ab cd ef " becomes "ABCDEF"; spaces inside the thumbprint are removed,
            // not only at the ends.
            string normalizado = thumbprint.Trim().Replace(" ", "").ToUpperInvariant();

            // LocalMachine is searched before CurrentUser, so a certificate present in both comes
            // from LocalMachine.
            foreach (StoreLocation location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                using (var store = new X509Store(StoreName.My, location))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is false, so expired or otherwise untrusted certificates are
                    // returned as well.
                    var certs = store.Certificates.Find(X509FindType.FindByThumbprint, normalizado, false);
                    if (certs.Count > 0) return certs[0];
                }
            }

            return null;
        }
        /// <summary>
        /// Signs the first element found with an Id attribute using enveloped XML-DSig (RSA-SHA256,
        /// SHA-256 digest, C14N) and returns the document with the Signature element placed right
        /// after the signed element. It throws when the certificate, the target element or its Id
        /// is missing; callers catch these.
        /// </summary>
        private static string AssinarXml(string xml, string thumbprint)
        {
            var cert = ObterCertificado(thumbprint);
            if (cert == null) throw new Exception("Certificado não encontrado.");
            var doc = new XmlDocument();
            // Whitespace is preserved so the digest covers the text exactly as it is later
            // serialized and sent.
            doc.PreserveWhitespace = true;

            var settingsSigning = new XmlReaderSettings();
            // DTDs are parsed, but with XmlResolver null no external resource is fetched.
            settingsSigning.DtdProcessing = DtdProcessing.Parse;
            settingsSigning.XmlResolver = null;
            using (var sr = new StringReader(xml))
            using (var xr = XmlReader.Create(sr, settingsSigning))
            {
                doc.Load(xr);
            }

            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("nfse", "http://www.sped.fazenda.gov.br/nfse.xsd");

            // localiza o elemento com o atributo "Id"
            var elemTarget = doc.SelectSingleNode("//nfse:infDPS", ns) as XmlElement
                          ?? doc.SelectSingleNode("//nfse:infNFSe", ns) as XmlElement
                          ?? doc.SelectSingleNode("//*[@Id]") as XmlElement;

            // Reached only when no element at all carries an Id attribute.
            if (elemTarget == null)
                throw new Exception("Elemento com atributo 'Id' não encontrado para assinatura.");

            string id = elemTarget.GetAttribute("Id");
            if (string.IsNullOrEmpty(id))
                throw new Exception("O atributo 'Id' é obrigatório para assinatura.");

            var signedXml = new SignedXml(doc);
            // GetRSAPrivateKey returns null when the certificate has no usable RSA private key,
            // and ComputeSignature then throws.
            signedXml.SigningKey = cert.GetRSAPrivateKey();
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            // SignedXml resolves "#" + id to the element whose Id attribute equals id.
            Reference reference = new Reference("#" + id);
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            // The enveloped transform removes any Signature inside the referenced element before
            // digesting, and C14N canonicalizes the result.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();
            // Embedding the certificate lets the receiver verify the signature without a separate
            // key lookup.
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            var signature = signedXml.GetXml();
            // The signature becomes the next sibling of the target inside its parent, so the
            // target must not be the root element; a second root would make the document invalid.
            elemTarget.ParentNode.InsertAfter(doc.ImportNode(signature, true), elemTarget);
            return doc.OuterXml;
        }
        /// <summary>
        /// Writes xml to a timestamped file for inspection and never throws: a missing drive,
        /// access denial or null text is swallowed.
        /// </summary>
        private static void GravarXml(string xml, string prefixo)
        {
            try
            {
                // Fixed local folder, created on first use.
                string pasta = @"C:\Temp\NFSeDebug";
                if (!Directory.Exists(pasta))
                    Directory.CreateDirectory(pasta);

                // Names carry the time to the millisecond; two writes with the same prefix in the
                // same millisecond go to the same file, and the later one overwrites.
                string nome = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                string caminho = Path.Combine(pasta, $"{prefixo}_{nome}.xml");

                File.WriteAllText(caminho, xml, Encoding.UTF8);
            }
            catch
            {
                // Não interrompe o sistema se falhar o log físico
            }
        }
        /// <summary>
        /// Explicit interface members used by COM clients; each forwards to the public method with
        /// the same arguments, so both paths run the same code.
        /// </summary>
        string INfseNacional.EnviarDPS(string xmlEnviarDPS, string thumbprint, string ambiente)
        {
            return EnviarDPS(xmlEnviarDPS, thumbprint, ambiente);
        }
        string INfseNacional.ConsultarDPS(string idDps, string thumbprint, string ambiente)
        {
            return ConsultarDPS(idDps, thumbprint, ambiente);
        }
        string INfseNacional.ConsultarNFSe(string chave, string thumbprint, string ambiente)
        {
            return ConsultarNFSe(chave, thumbprint, ambiente);
        }
        string INfseNacional.DecodificarNFSeXml(string nfseXmlGZipB64)
        {
            return DecodificarNFSeXml(nfseXmlGZipB64);
        }
        string INfseNacional.EnviarCancelamento(string chave, string thumbprint, string ambiente, string cMotivo, string xMotivo, string cVersão)
        {
            return EnviarCancelamento(chave, thumbprint, ambiente, cMotivo, xMotivo, cVersão);
        }
        string INfseNacional.ConsultarCancelamento(string chave, string thumbprint, string ambiente)
        {
            return ConsultarCancelamento(chave, thumbprint, ambiente);
        }

    }
}

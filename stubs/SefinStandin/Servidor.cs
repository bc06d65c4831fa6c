// Stand-in (substituto de teste) do serviço nacional da NFS-e, SEFIN Nacional e ADN: não é o serviço
// real. Um servidor HTTP pequeno, só em loopback, que guarda em memória o que recebe e responde a partir
// disso: confere as assinaturas, numera as NFS-e, monta a chave de acesso, o XML da NFS-e e dos eventos
// e o PDF do DANFSe. Uso: SefinStandin.exe <porta>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace SefinStandin
{
    public class Servidor
    {
        const string NS = "http://www.sped.fazenda.gov.br/nfse";

        class Nfse
        {
            public string chave, xml, documento, dhProc;
            public int numero, tpAmb;
            public Dictionary<string, string> eventos = new Dictionary<string, string>();
        }

        class Rejeicao : Exception
        {
            public int status; public string codigo;
            public Rejeicao(int status, string codigo, string descricao) : base(descricao) { this.status = status; this.codigo = codigo; }
        }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Nfse> nfsePorChave = new Dictionary<string, Nfse>();
        readonly Dictionary<string, Nfse> nfsePorDps = new Dictionary<string, Nfse>();
        int ultimoNumero;
        string idDpsRecebido;

        public Servidor(int porta)
        {
            // Listens on plain HTTP on loopback only, whereas the real SEFIN Nacional and ADN
            // endpoints use HTTPS and identify the caller by a client certificate, which this stub
            // never requests.
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public static void Main(string[] args)
        {
            var servidor = new Servidor(int.Parse(args[0]));
            servidor.Iniciar();
            Console.WriteLine("SEFIN/ADN stand-in em http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    lock (this) Atender(ctx);
                }
            }) { IsBackground = true }.Start();
        }

        void Atender(HttpListenerContext ctx)
        {
            string[] p = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            string rota = string.Join("/", p.Select((s, i) => i < 2 || i == 3 ? s.ToLowerInvariant() : "*"));
            string metodo = ctx.Request.HttpMethod;
            string corpo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 200;
            JObject json;
            idDpsRecebido = null;
            try
            {
                if (metodo == "POST" && rota == "sefinnacional/nfse")
                {
                    json = EmitirNfse(corpo);
                    status = 201;
                }
                else if (metodo == "GET" && rota == "sefinnacional/dps/*")
                {
                    if (!nfsePorDps.TryGetValue(p[2], out Nfse nfse))
                        throw new Rejeicao(404, "E404", "Não foi gerada NFS-e para o identificador de DPS informado.");
                    json = Resposta(nfse.tpAmb, new JObject { ["chaveAcesso"] = nfse.chave });
                }
                else if (metodo == "GET" && rota == "sefinnacional/nfse/*")
                {
                    Nfse nfse = Buscar(p[2]);
                    json = Resposta(nfse.tpAmb, new JObject { ["chaveAcesso"] = nfse.chave, ["nfseXmlGZipB64"] = Compactar(nfse.xml) });
                }
                else if (metodo == "POST" && rota == "sefinnacional/nfse/*/eventos")
                {
                    json = RegistrarEvento(Buscar(p[2]), corpo);
                    status = 201;
                }
                else if (metodo == "GET" && rota == "sefinnacional/nfse/*/eventos/*/*" && int.TryParse(p[5], out int seq))
                {
                    Nfse nfse = Buscar(p[2]);
                    if (seq != 1 || !nfse.eventos.TryGetValue(p[4], out string evento))
                        throw new Rejeicao(404, "E404", "Evento não encontrado para a NFS-e informada.");
                    json = Resposta(nfse.tpAmb, new JObject
                    {
                        ["eventos"] = new JArray(new JObject
                        {
                            ["chaveAcesso"] = nfse.chave,
                            ["tipoEvento"] = int.Parse(p[4]),
                            ["numeroPedidoRegistroEvento"] = seq,
                            ["dataHoraRecebimento"] = Agora(),
                            ["arquivoXml"] = Compactar(evento)
                        })
                    });
                }
                else if (metodo == "GET" && p.Length == 2 && rota.StartsWith("danfse/"))
                {
                    if (!nfsePorChave.TryGetValue(p[1], out Nfse nfse))
                    {
                        ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                        return;
                    }
                    Enviar(ctx, 200, "application/pdf", Danfse(nfse));
                    return;
                }
                else
                    throw new Rejeicao(404, "E404", "Recurso não encontrado.");
            }
            catch (Rejeicao r)
            {
                status = r.status;
                var erro = new JObject { ["codigo"] = r.codigo, ["descricao"] = r.Message, ["complemento"] = metodo + " " + ctx.Request.Url.AbsolutePath };
                if (metodo == "POST" && rota == "sefinnacional/nfse")
                    json = Resposta(2, new JObject
                    {
                        ["idDPS"] = idDpsRecebido,
                        ["erros"] = new JArray(new JObject { ["Codigo"] = r.codigo, ["Descricao"] = r.Message, ["Complemento"] = erro["complemento"] })
                    });
                else
                    json = Resposta(2, new JObject { ["erro"] = erro });
            }
            Enviar(ctx, status, "application/json", Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)));
        }

        JObject EmitirNfse(string corpo)
        {
            XmlDocument doc = LerAssinado(corpo, "dpsXmlGZipB64", "infDPS", out XmlElement inf);
            string id = idDpsRecebido = inf.GetAttribute("Id");
            if (nfsePorDps.ContainsKey(id))
                throw new Rejeicao(400, "E0014", "Conjunto de Série e Número da DPS já utilizado em outra NFS-e.");

            string chSubstda = Texto(inf, "subst/n:chSubstda");
            if (chSubstda != null && !nfsePorChave.ContainsKey(chSubstda))
                throw new Rejeicao(400, "E0042", "A NFS-e a ser substituída não foi encontrada.");

            string cpf = Texto(inf, "prest/n:CPF");
            string documento = cpf ?? Texto(inf, "prest/n:CNPJ") ?? "";
            int tpAmb = int.Parse(Texto(inf, "tpAmb") ?? "2");
            string anoMes = DateTimeOffset.Parse(Texto(inf, "dhEmi"), CultureInfo.InvariantCulture).ToString("yyMM");

            int n = ++ultimoNumero;
            string chave = Texto(inf, "cLocEmi") + tpAmb + (cpf != null ? "1" : "2") + documento.PadLeft(14, '0')
                         + n.ToString("D13") + anoMes + n.ToString("D9");
            chave += DigitoModulo11(chave);

            var nfse = new Nfse { chave = chave, numero = n, tpAmb = tpAmb, documento = documento, dhProc = Agora() };
            nfse.xml = "<NFSe xmlns=\"" + NS + "\" versao=\"1.00\"><infNFSe Id=\"NFS" + chave + "\"><nNFSe>" + n + "</nNFSe><nDFSe>" + n
                     + "</nDFSe><cStat>" + (chSubstda != null ? "101" : "100") + "</cStat><dhProc>" + nfse.dhProc + "</dhProc>"
                     + doc.DocumentElement.OuterXml + "</infNFSe></NFSe>";
            nfsePorChave[chave] = nfse;
            nfsePorDps[id] = nfse;

            return Resposta(tpAmb, new JObject
            {
                ["idDps"] = id,
                ["chaveAcesso"] = chave,
                ["nfseXmlGZipB64"] = Compactar(nfse.xml),
                ["alertas"] = new JArray()
            });
        }

        JObject RegistrarEvento(Nfse nfse, string corpo)
        {
            XmlDocument doc = LerAssinado(corpo, "pedidoRegistroEventoXmlGZipB64", "infPedReg", out XmlElement inf);
            XmlElement chNFSe = inf.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "chNFSe");
            if (chNFSe == null || chNFSe.InnerText != nfse.chave)
                throw new Rejeicao(400, "E1235", "A chave de acesso do pedido não é a da NFS-e informada.");
            XmlElement tipo = chNFSe.NextSibling as XmlElement;
            if (tipo == null || tipo.LocalName.Length < 2)
                throw new Rejeicao(400, "E1236", "Pedido sem o grupo do evento.");
            string tpEvento = tipo.LocalName.Substring(1);
            if (nfse.eventos.ContainsKey(tpEvento))
                throw new Rejeicao(400, "E0840", "Evento de tipo " + tpEvento + " já registrado para esta NFS-e.");

            string xml = "<evento xmlns=\"" + NS + "\" versao=\"1.00\"><infEvento Id=\"EVT" + nfse.chave + tpEvento + "001\"><nSeqEvento>1</nSeqEvento><dhProc>"
                       + Agora() + "</dhProc>" + doc.DocumentElement.OuterXml + "</infEvento></evento>";
            nfse.eventos[tpEvento] = xml;
            return Resposta(nfse.tpAmb, new JObject { ["chaveAcesso"] = nfse.chave, ["eventoXmlGZipB64"] = Compactar(xml) });
        }

        // Decodifica o campo do corpo e confere a assinatura envelopada do elemento nomeado.
        static XmlDocument LerAssinado(string corpo, string campo, string elemento, out XmlElement inf)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                doc.LoadXml(Descompactar((string)JObject.Parse(corpo)[campo]));
            }
            catch (Exception ex)
            {
                throw new Rejeicao(400, "E1001", "Corpo da requisição não pôde ser decodificado: " + ex.Message);
            }
            inf = doc.GetElementsByTagName(elemento, NS)[0] as XmlElement;
            string id = inf?.GetAttribute("Id");
            if (string.IsNullOrEmpty(id))
                throw new Rejeicao(400, "E1002", "Elemento " + elemento + " com Id não encontrado.");
            var assinatura = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0] as XmlElement;
            bool valida = false;
            if (assinatura != null)
            {
                var signed = new SignedXml(doc);
                signed.LoadXml(assinatura);
                // CheckSignature() with no argument verifies against the key in the signature's
                // own KeyInfo and does not check the certificate chain, whereas the real service
                // accepts only ICP-Brasil certificates.
                valida = signed.SignedInfo.References.Count == 1 && ((Reference)signed.SignedInfo.References[0]).Uri == "#" + id && signed.CheckSignature();
            }
            if (!valida)
                throw new Rejeicao(400, "E0714", "Assinatura digital inválida.");
            return doc;
        }

        Nfse Buscar(string chave)
        {
            if (chave.Length != 50 || !chave.All(char.IsDigit))
                throw new Rejeicao(400, "E0400", "Chave de acesso inválida: deve ter 50 dígitos.");
            if (!nfsePorChave.TryGetValue(chave, out Nfse nfse))
                throw new Rejeicao(404, "E404", "NFS-e não encontrada para a chave de acesso informada.");
            return nfse;
        }

        static string Texto(XmlElement inf, string caminho)
        {
            var ns = new XmlNamespaceManager(inf.OwnerDocument.NameTable);
            ns.AddNamespace("n", NS);
            return inf.SelectSingleNode("n:" + caminho, ns)?.InnerText;
        }

        static JObject Resposta(int tpAmb, JObject campos)
        {
            var json = new JObject { ["tipoAmbiente"] = tpAmb, ["versaoAplicativo"] = "SefinStandin_1.00", ["dataHoraProcessamento"] = Agora() };
            json.Merge(campos);
            return json;
        }

        static string Agora()
        {
            return DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        // Pesos 2 a 9 a partir do dígito mais à direita; resto 10 vira 0.
        static int DigitoModulo11(string chave)
        {
            int soma = 0;
            for (int i = chave.Length - 1, peso = 2; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
                soma += (chave[i] - '0') * peso;
            int digito = soma * 10 % 11;
            return digito >= 10 ? 0 : digito;
        }

        static string Compactar(string texto)
        {
            var ms = new MemoryStream();
            using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(texto);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        static string Descompactar(string base64)
        {
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        // Um PDF de uma página, com os dados da NFS-e em texto.
        static byte[] Danfse(Nfse nfse)
        {
            string[] linhas = { "DANFSe - Documento Auxiliar da NFS-e", "Chave de acesso: " + nfse.chave, "Numero da NFS-e: " + nfse.numero,
                                "Emitente: " + nfse.documento, "Processamento: " + nfse.dhProc };
            var texto = new StringBuilder("BT /F1 11 Tf 40 800 Td 16 TL\n");
            foreach (string linha in linhas)
                texto.Append("(" + linha.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
            texto.Append("ET");
            string[] objetos =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + texto.Length + " >>\nstream\n" + texto + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var posicoes = new List<int>();
            for (int i = 0; i < objetos.Length; i++)
            {
                posicoes.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objetos[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objetos.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int pos in posicoes)
                pdf.Append(pos.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objetos.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        static void Enviar(HttpListenerContext ctx, int status, string tipo, byte[] corpo)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = tipo;
            ctx.Response.ContentLength64 = corpo.Length;
            ctx.Response.OutputStream.Write(corpo, 0, corpo.Length);
            ctx.Response.Close();
        }
    }
}

/*
 * Exposes to COM clients a set of string-returning operations for a desktop host, plus an SMTP
 * e-mail sender. The e-mail path shows a modal "processing" form and sends on a pool thread,
 * handing any exception back through _lastError. Submission, cancellation and replacement all
 * follow the same sequence: sign a local XML file through Util, gzip and Base64 it into a JSON
 * body, and POST it with the client certificate found by serial number. On success they write the
 * returned XML into a month folder. Results are usually "status||detail" strings, where the first
 * part is a code or "erro". Every network method sets the global ServicePointManager options
 * before it builds its RestClient.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using System.Net;
using System.Security.Cryptography;
using System.ComponentModel.Design;
using System.Security.Policy;
using MailKit.Security;
using System.Diagnostics.Eventing.Reader;
using XMLSigNFe;
using NFe.Certificado;
using MailKit;
using MimeKit.Text;
using MimeKit;
using MailKit.Net.Smtp;

namespace nfseNacional
{
	//---------------------------------------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("nfseNacional.nfseNacionalCsharp")]
    [ComVisible(true)]
	public class nfseNacionalCsharp : iNfseNacional
	{
        /// <summary>
        /// Shared helper used for signing, gzip/Base64 conversion and folder creation. AssinarXML's
        /// return value is treated as the signed file's path when a file exists there, and as error
        /// text when none does.
        /// </summary>
        util Util = new util();
        /// <summary>
        /// Cleared at the start of EnviaEmail and written by the pool-thread task. It is read on
        /// the UI thread only after ShowDialog returns. That return happens only after the task's
        /// finally has closed the form, so any write comes before the read.
        /// </summary>
        private Exception? _lastError;
		/// <summary>
		/// Overwritten by OnMessageSent with the server's reply each time a message is accepted; it
		/// keeps "N/A" until the first send completes.
		/// </summary>
		private string _serverResponse = "N/A";  // para debugar

        #region Envio de e-mail  

		//---------------------------------------------------------------------------------------------------
		public void EnviaEmail(string FilialNome, string emailDest, string assunto, string msg, string Host, string Usuario, string Senha, int Porta, string Anexos)
		{
            // Reset so that an error left by an earlier call is not reported again for this one.
            _lastError = null;
            frmMsgProcessando msgProcessando = null;
            // The client and message are created outside the task so they can be disposed on the
            // UI thread after the dialog has returned.
            var smtp = new SmtpClient();
			var email = new MimeMessage();

            try
            {
                msgProcessando = new frmMsgProcessando();
                // The send runs on a pool thread, started once ShowDialog below has shown the form,
                // while the UI thread keeps pumping messages. This way the "processing" form stays
                // responsive and its handle exists when the task closes it.
                msgProcessando.Shown += (s, e) => Task.Run(async () =>
                {
                    try
                    {
                        var builder = new BodyBuilder();
                        // The SMTP login name doubles as the sender address, with FilialNome as
                        // its display name.
                        email.From.Add(new MailboxAddress(FilialNome, Usuario));
                        // Recipients are separated by ';' and lower-cased. MailboxAddress.Parse
                        // throws on any segment that is not an address, such as the empty one
                        // after a trailing ';'. That exception lands in _lastError, and nothing is
                        // sent.
                        string[] emails = emailDest.Split(';');
                        for (int i = 0; i < emails.Length; i++)
                        {
                            email.To.Add(MailboxAddress.Parse(emails[i].ToLower()));
                        }
                        email.Subject = assunto;

                        // Anexos is a ';'-separated list of file paths, and a blank or
                        // whitespace-only string means no attachments. Each path is read by
                        // Attachments.Add, so a missing file throws before the connection is
                        // opened.
                        if (Anexos.Trim().Length > 0)
                        {
                            string[] listaFicheiros = Anexos.Split(';');
                            for (int i = 0; i < listaFicheiros.Length; i++)
                            {
                                builder.Attachments.Add(listaFicheiros[i]);
                            }
                        }
                        builder.HtmlBody = msg;
                        email.Body = builder.ToMessageBody();

                        // Subscribed just before the send so that the server's reply for this
                        // message reaches _serverResponse, then unsubscribed after a successful
                        // disconnect.
                        smtp.MessageSent += OnMessageSent;

                        smtp.CheckCertificateRevocation = false;
                        smtp.SslProtocols = System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Default;	// v3.7.24
                        // With SecureSocketOptions.Auto, MailKit chooses between implicit SSL and
                        // STARTTLS from the port and from what the server offers.
                        await smtp.ConnectAsync(Host, Porta, SecureSocketOptions.Auto);
                        await smtp.AuthenticateAsync(Usuario, Senha);
                        await smtp.SendAsync(email);
                        await smtp.DisconnectAsync(true);
                        builder.Attachments.Clear();

                        smtp.MessageSent -= OnMessageSent;

                        // This box is shown from the pool thread and blocks it. The processing
                        // form therefore stays open until the user clicks OK, and only then does
                        // the finally below close it.
                        MessageBox.Show("Email enviado com sucesso", "Envio de emails", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        _lastError = ex;
                    }
                    finally
                    {
                        // Close must run on the UI thread that owns the form, so it is marshalled
                        // with Invoke. Closing the form is what lets ShowDialog return, and the
                        // handle check avoids invoking on a form that has no window yet.
                        if (msgProcessando != null && msgProcessando.IsHandleCreated)
                            msgProcessando.Invoke(new Action(() => msgProcessando.Close()));
                    }
                });
                // Blocks the caller while pumping messages until the task closes the form.
                msgProcessando.ShowDialog();
            }
            finally
            {
                msgProcessando?.Dispose();
            }
            smtp.Dispose();
            email.Dispose();

            // The report holds the exception message followed by its full ToString text, stack
            // trace included.
            if (_lastError != null)
            {
                MessageBox.Show("Falha ao enviar e-mail: " + _lastError.Message + _lastError?.ToString(), "Envio de emails", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        //---------------------------------------------------------------------------------------------------
        void OnMessageSent(object? sender, MessageSentEventArgs e)
        {
            // Runs on the sending task's thread, inside SendAsync.
            _serverResponse = e.Response;
        }
        //---------------------------------------------------------------------------------------------------

        #endregion Envio email
        #region NFS-e DANFSE

		//---------------------------------------------------------------------------------------------------
        public string nfseConsultaChaveAcesso(int tpAmb, string ChaveNFSE, string noSerieCert)
        {
            // Looks up the NFS-e generated for a DPS identifier. The result is "200||" plus the
            // access key, "404||" plus a fixed text, or "Erro||" plus the transport error. There
            // is no try block, so exceptions from the certificate lookup or the JSON parsing reach
            // the caller.
            string retorno = string.Empty;
            Certificado cert = new Certificado();
            X509Certificate2 certificado = cert.BuscaNroSerie(noSerieCert);

            ServicePointManager.Expect100Continue = true;
            ServicePointManager.DefaultConnectionLimit = 9999;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // A tpAmb of 2 selects the restricted-production host, and any other value selects the
            // production host. Either host goes through util.UrlServico.
            var options = new RestClientOptions(util.UrlServico(tpAmb == 2 ? @"https://sefin.producaorestrita.nfse.gov.br" : @"https://sefin.nfse.gov.br"))
            {
                ClientCertificates = new X509CertificateCollection { certificado },
            };
            using var client = new RestClient(options);
            var request = new RestRequest(@"/SefinNacional/dps/"+ChaveNFSE, Method.Get);
            request.AddHeader("Accept", "application/json");
            var response = client.Execute(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // Only the chaveAcesso field of the JSON body is used.
                RetornoConsultaChaveAcesso retorno_processamento = JsonConvert.DeserializeObject<RetornoConsultaChaveAcesso>(response.Content);
                retorno = "200||" + retorno_processamento.chaveAcesso;
            }
            else
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    retorno = "404||Não foi gerada uma NFS-e com o identificador de DPS informado.";
                }
                else
                {
                    retorno = "Erro||" + response.ErrorMessage;
                }
            }
            return retorno;
        }
        //---------------------------------------------------------------------------------------------------
        public string ChaveAcessoNFSe(string cMunicipio, int Ambiente, string cnpjEmissor, int nDFSe, int AnoMes)
        {
            // A document of 11 characters or fewer is treated as a CPF with type "1" and
            // left-padded with "000", so an 11-digit CPF becomes 14 characters. Anything longer is
            // used as is with type "2".
            string tipoInscricao = cnpjEmissor.Length <= 11 ? "1" : "2";
            if (cnpjEmissor.Length <= 11) { cnpjEmissor = "000"+cnpjEmissor; }; // Cpf = true
            // Worked example: cMunicipio "1234567", Ambiente 1, a 14-digit CNPJ, nDFSe 123 and
            // AnoMes 2501 give 7+1+1+14 characters, then "0000000000123", "2501" and "000000123",
            // 49 digits in all. D4 and D9 pad but never truncate. An AnoMes of six digits
            // therefore gives 51 digits, and DigitoModulo11 rejects it.
            string chave = cMunicipio + Ambiente + tipoInscricao + cnpjEmissor + string.Format("{0:D13}", nDFSe) + string.Format("{0:D4}", AnoMes) + string.Format("{0:D9}", nDFSe);
            // The result is "NFS", the 49 digits, and one check digit: 53 characters for the
            // example above.
            return "NFS" + chave +  DigitoModulo11(chave);
        }
        //---------------------------------------------------------------------------------------------------
        private int DigitoModulo11(string chave)
        {
            // Weights cycle from 2 to 9 and are applied from the rightmost digit leftwards. There
            // are 49 entries, so keys longer than 49 digits cannot be weighted.
            int[] pesos = new int[] { 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2, 3, 4, 5, 6, 7, 8, 9, 2 };
            if (chave.Length > 49)
            {
                throw new System.Exception("Número não suportado pela função!");
            }
            else
            {
                int soma = 0;
                int indicePeso = 0;
                for (int i = chave.Length - 1; i >= 0; i--)
                {
                    // Each character must be a decimal digit, otherwise Convert.ToInt32 throws a
                    // FormatException.
                    soma += Convert.ToInt32(chave[i].ToString()) * pesos[indicePeso];
                    indicePeso++;
                }
                // (soma*10) % 11 equals (11 - soma % 11) % 11. For "12" the sum is 2*2 + 1*3 = 7,
                // and 70 % 11 gives 4. A sum of 12 gives 120 % 11 = 10, which the next check turns
                // into 0.
                int digito = (soma * 10) % 11;
                if (digito >= 10)
                {
                    digito = 0;
                }
                return digito;
            }
        }
        //---------------------------------------------------------------------------------------------------
        public string nfseEnviarXML(int tpAmb, string pathPrincipal, string noSerieCert, string nDFSe)
        {
            // The certificate lookup runs before the try, so its exceptions reach the caller.
            // Failures after it return "erro||" plus the message.
            string retorno = string.Empty;
            Certificado cert = new Certificado();
            X509Certificate2 certificado = cert.BuscaNroSerie(noSerieCert);

            string arquivoDescompactar = string.Empty;
            string caminhoProcNFSe = string.Empty;

            try
            {
                // Signs the element "infDPS" in gerados\{nDFSe}.xml under pathPrincipal.
                retorno = Util.AssinarXML(pathPrincipal, pathPrincipal + @"\nfseNacional\arquivos\gerados\"+nDFSe+".xml", certificado, "infDPS", nDFSe);
                if (File.Exists(retorno))
                {
                    StreamReader arqReader = File.OpenText(retorno);
                    string arqTexto = arqReader.ReadToEnd();
                    arqReader.Close();
                    
                    // The anonymous property name becomes the JSON field name sent to the service.
                    var payload = new
                    {
                        dpsXmlGZipB64 = Util.ComprimirXmlGzipParaBase64(arqTexto)
                    };


                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.DefaultConnectionLimit = 9999;
                    ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    var options = new RestClientOptions(util.UrlServico(tpAmb == 2 ? @"https://sefin.producaorestrita.nfse.gov.br" : @"https://sefin.nfse.gov.br"))
                    {
                        ClientCertificates = new X509CertificateCollection { certificado },
                    };
                    using var client = new RestClient(options);
                    var request = new RestRequest(@"/SefinNacional/nfse", Method.Post);
                    request.AddHeader("Content-Type", "application/json");
                    request.AddJsonBody(payload);
                    var response = client.Execute(request);
                    // Only 201 Created counts as accepted. Any other status returns the raw
                    // response body after "erro||".
                    if (response.StatusCode == System.Net.HttpStatusCode.Created)
                    {
                        RetornoProcessamento retorno_processamento = JsonConvert.DeserializeObject<RetornoProcessamento>(response.Content);
                        if (!String.IsNullOrEmpty(retorno_processamento.NfseXmlGZipB64))
                        {
                            arquivoDescompactar = Util.DescomprimirGzipBase64(retorno_processamento.NfseXmlGZipB64);
                            caminhoProcNFSe = pathPrincipal + @"\nfseNacional\" + @"arquivos\procNFSe";
                            // Both the procNFSe folder and its month subfolder must pass
                            // Util.Diretorio before anything is written. The subfolder name is the
                            // two-digit month followed by the four-digit year of the current local
                            // date.
                            if (Util.Diretorio(caminhoProcNFSe) && Util.Diretorio(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now)))
                            {
                                // A file saved earlier for the same nDFSe in the same month folder
                                // is replaced.
                                if (File.Exists(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + nDFSe + "-procNFSe.xml"))
                                { File.Delete(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + nDFSe + "-procNFSe.xml"); }
                                StreamWriter arqXML = File.CreateText(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + nDFSe + "-procNFSe.xml");
                                arqXML.Write(arquivoDescompactar);
                                arqXML.Close();
                                arqXML.Dispose();
                            }                            
                        }
                        // On success the result is "200||" followed by the full path of the saved
                        // NFS-e XML. When no file could be saved, the response body is returned as an error.
                        return File.Exists(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + nDFSe + "-procNFSe.xml") ? "200||" + caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\" + nDFSe + "-procNFSe.xml" : "erro||" + response.Content;
                    }
                    else
                    {
                        return "erro||" + response.Content;
                    }
                }
                else
                {
                    // When the signer's result is not an existing file, that result is passed back
                    // as the error text.
                    return "erro||" + retorno;
                }
            }
            catch (Exception ex)
            {
                return "erro||" + ex.Message;
            }
        }
        //---------------------------------------------------------------------------------------------------
        public string nfseConsultar(int tpAmb, string noSerieCert, string chaveAcesso, string evento, string seqEvento)
		{
			Certificado cert = new Certificado();
			string arquivoDescompactar = string.Empty;
			X509Certificate2 certificado = cert.BuscaNroSerie(noSerieCert);
			string retorno;
			string dadosEvento = string.Empty;

			try
			{
				ServicePointManager.Expect100Continue = true;
				ServicePointManager.DefaultConnectionLimit = 9999;
				ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

				var options = new RestClientOptions(util.UrlServico(tpAmb == 2 ? @"https://sefin.producaorestrita.nfse.gov.br" : @"https://sefin.nfse.gov.br"))
				{
					ClientCertificates = new X509CertificateCollection { certificado },
				};
				using var client = new RestClient(options);
				string urlConsulta;
				// A non-empty evento selects the event query for that event type and sequence
				// number. An empty one queries the NFS-e itself, and the result format differs
				// between the two branches.
				if (evento.Length > 0)
				{
					urlConsulta = @"/SefinNacional/nfse/" + chaveAcesso + @"/eventos/" + evento + @"/" + seqEvento;
				}
				else
				{
					urlConsulta = @"/SefinNacional/nfse/" + chaveAcesso;
				}
				var request = new RestRequest(urlConsulta, Method.Get);                
				var response = client.Execute(request);
				if (response.StatusCode == System.Net.HttpStatusCode.OK)
				{
					// In the NFS-e branch, a cStat of "100" or "101" gives "200||cStat||nNFSe".
					// Every other outcome gives a bare "200": another cStat, no infNFSe element,
					// or an empty XML field.
					if (evento.Length == 0)
					{
						// Aqui estão as informações da NFS-e
						RetornoProcessamento retorno_processamento = JsonConvert.DeserializeObject<RetornoProcessamento>(response.Content);
						if (!String.IsNullOrEmpty(retorno_processamento.NfseXmlGZipB64))
						{
							arquivoDescompactar = Util.DescomprimirGzipBase64(retorno_processamento.NfseXmlGZipB64);
                            // Elements are matched by local name, so the lookup works whatever XML
                            // namespace the returned document uses.
                            XElement xInfNFSe = XDocument.Parse(arquivoDescompactar).Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFSe");
							if (xInfNFSe != null)
							{
								string cod_status_infNFSe = xInfNFSe.Elements().FirstOrDefault(x => x.Name.LocalName == "cStat")?.Value;								
								switch (cod_status_infNFSe)
								{
									case "100":	// Normal
										retorno = "200||100||" + xInfNFSe.Elements().FirstOrDefault(x => x.Name.LocalName == "nNFSe")?.Value;
										break;
									case "101":
										retorno = "200||101||" + xInfNFSe.Elements().FirstOrDefault(x => x.Name.LocalName == "nNFSe")?.Value;
										break;
									default:
										retorno = "200";
										break;
								}
							}
							else { retorno = "200"; };
						}
						else { retorno = "200"; };
					}
					else 
					{
						RetornoConsultarEvento retorno_processamento = JsonConvert.DeserializeObject<RetornoConsultarEvento>(response.Content);
						// When several events have type 101101, the loop keeps only the XML of the
						// last one.
						if (retorno_processamento.eventos.Count > 0)
						{
							foreach(Evento eve in retorno_processamento.eventos)
							{
								if (eve.tipoEvento == 101101)
								{
									arquivoDescompactar = Util.DescompactarGzipBase64(eve.arquivoXml);
								}
							}
							if (arquivoDescompactar.Length > 0)
							{
							XElement xe101101 = XDocument.Parse(arquivoDescompactar).Descendants().FirstOrDefault(x => x.Name.LocalName == "e101101");
								if (xe101101 != null)
								{
									// Gives "xDesc||cMotivo||xMotivo", and an element that is
									// missing contributes an empty segment. When no matching event
									// or element is found, the result is just "201||".
									dadosEvento = xe101101.Elements().FirstOrDefault(x => x.Name.LocalName == "xDesc")?.Value + "||" + xe101101.Elements().FirstOrDefault(x => x.Name.LocalName == "cMotivo")?.Value + "||" + xe101101.Elements().FirstOrDefault(x => x.Name.LocalName == "xMotivo")?.Value;
                                }
							}
							retorno = "201||"+dadosEvento;
                        }
						else { retorno = "201"; }
                    }
				}
				else
				{
					// A 404 in the event branch reports that the cancellation event was not found.
					// A 404 in the NFS-e branch yields a bare "200".
					if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
					{
						if (evento.Length > 0)
						{
							retorno = "401||Evento de Cancelamento não localizado.";
						}
						else { retorno = "200"; };
					}
					else
					{
						// Other statuses expect an error object in the body. The prefix is the
						// enum name of the status, for example "BadRequest". A body without "erro"
						// throws, and the catch below turns that into "erro||" plus the message.
						RetornoConsultarEvento retorno_processamento = JsonConvert.DeserializeObject<RetornoConsultarEvento>(response.Content);
						retorno = response.StatusCode.ToString() + "||" + retorno_processamento.erro.descricao;
					}
				}

			}
			catch (Exception ex)
			{
				retorno = "erro||" + ex.Message;
			}
			return retorno;
		}
		//---------------------------------------------------------------------------------------------------
		public string nfseCancelar(int tpAmb, string pathPrincipal, string noSerieCert, string chaveAcesso)
		{
			string retorno = string.Empty;
			Certificado cert = new Certificado();
			string arquivoDescompactar = string.Empty;
			X509Certificate2 certificado = cert.BuscaNroSerie(noSerieCert);

			string caminhoProcNFSe = string.Empty;

			try
			{
				// Signs "infPedReg" in gerados\NFS{chaveAcesso}-cancel.xml. The signed request is
				// then posted to the events endpoint of that access key.
				retorno = Util.AssinarXML(pathPrincipal, pathPrincipal + @"\nfseNacional\arquivos\gerados\NFS" + chaveAcesso + "-cancel.xml", certificado, "infPedReg", chaveAcesso);
				if (File.Exists(retorno))
				{
					StreamReader arqReader = File.OpenText(retorno);
					string arqTexto = arqReader.ReadToEnd();
					arqReader.Close();

					var payload = new
					{
						pedidoRegistroEventoXmlGZipB64 = Util.ComprimirXmlGzipParaBase64(arqTexto)
					};

					ServicePointManager.Expect100Continue = true;
					ServicePointManager.DefaultConnectionLimit = 9999;
					ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

					var options = new RestClientOptions(util.UrlServico(tpAmb == 2 ? @"https://sefin.producaorestrita.nfse.gov.br" : @"https://sefin.nfse.gov.br"))
					{
						ClientCertificates = new X509CertificateCollection { certificado },
					};
					using var client = new RestClient(options);
					var request = new RestRequest(@"/SefinNacional/nfse/" + chaveAcesso + "/eventos", Method.Post);
					request.AddHeader("Content-Type", "application/json");
					request.AddJsonBody(payload);
					var response = client.Execute(request);
					if (response.StatusCode == System.Net.HttpStatusCode.Created)
					{
						RetornoEvento retorno_processamento = JsonConvert.DeserializeObject<RetornoEvento>(response.Content);
						if (!String.IsNullOrEmpty(retorno_processamento.eventoXmlGZipB64))
						{
							arquivoDescompactar = Util.DescomprimirGzipBase64(retorno_processamento.eventoXmlGZipB64);
							caminhoProcNFSe = pathPrincipal + @"\nfseNacional\" + @"arquivos\procNFSe";
							if (Util.Diretorio(caminhoProcNFSe) && Util.Diretorio(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now)))
							{
								if (File.Exists(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Cancelamento-NFS" + chaveAcesso + "-procEventoNFSe.xml"))
								{ File.Delete(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Cancelamento-NFS" + chaveAcesso + "-procEventoNFSe.xml"); }
								// Written as Cancelamento-NFS{chaveAcesso}-procEventoNFSe.xml in
								// the current month folder. The return line checks for this same
								// path to decide between success and "erro||" plus the body.
								StreamWriter arqXML = File.CreateText(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Cancelamento-NFS" + chaveAcesso + "-procEventoNFSe.xml");
								arqXML.Write(arquivoDescompactar);
								arqXML.Close();
								arqXML.Dispose();
							}
						}
						return File.Exists(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Cancelamento-NFS" + chaveAcesso + "-procEventoNFSe.xml") ? "200||" + caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Cancelamento-NFS" + chaveAcesso + "-procEventoNFSe.xml" : "erro||" + response.Content;
					}
					else
					{
						return "erro||" + response.Content;
					}
				}
				else
				{
					// Unlike nfseEnviarXML, a signing result that is not an existing file is
					// reported with a fixed text, and the signer's own message is dropped.
					return "erro||Arquivo assinado não localizado.";
				}
			}
			catch (Exception ex)
			{
				return "erro||" + ex.Message;
			}
		}
		//---------------------------------------------------------------------------------------------------
		public string nfseSubstituir(int tpAmb, string pathPrincipal, string noSerieCert, string chaveAcesso)
		{
			string retorno = string.Empty;
			Certificado cert = new Certificado();
			string arquivoDescompactar = string.Empty;
			X509Certificate2 certificado = cert.BuscaNroSerie(noSerieCert);

			string caminhoProcNFSe = string.Empty; 

			try
			{
				// Signs "infDPS" in gerados\NFS{chaveAcesso}-subst.xml and posts it to the same
				// submission endpoint used by nfseEnviarXML. The returned NFS-e is saved under a
				// Substituicao- name.
				retorno = Util.AssinarXML(pathPrincipal, pathPrincipal + @"\nfseNacional\arquivos\gerados\NFS" + chaveAcesso + "-subst.xml", certificado, "infDPS", chaveAcesso);
				if (File.Exists(retorno))
				{
					StreamReader arqReader = File.OpenText(retorno);
					string arqTexto = arqReader.ReadToEnd();
					arqReader.Close();

					var payload = new
					{
						dpsXmlGZipB64 = Util.ComprimirXmlGzipParaBase64(arqTexto)
					};


					ServicePointManager.Expect100Continue = true;
					ServicePointManager.DefaultConnectionLimit = 9999;
					ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

					var options = new RestClientOptions(util.UrlServico(tpAmb == 2 ? @"https://sefin.producaorestrita.nfse.gov.br" : @"https://sefin.nfse.gov.br"))
					{
						ClientCertificates = new X509CertificateCollection { certificado },
					};
					using var client = new RestClient(options);
					var request = new RestRequest(@"/SefinNacional/nfse/", Method.Post);
					request.AddHeader("Content-Type", "application/json");
					request.AddJsonBody(payload);
					var response = client.Execute(request);
					if (response.StatusCode == System.Net.HttpStatusCode.Created)
					{
						RetornoProcessamento retorno_processamento = JsonConvert.DeserializeObject<RetornoProcessamento>(response.Content);
						if (!String.IsNullOrEmpty(retorno_processamento.NfseXmlGZipB64))
						{
							arquivoDescompactar = Util.DescomprimirGzipBase64(retorno_processamento.NfseXmlGZipB64);
							caminhoProcNFSe = pathPrincipal + @"\nfseNacional\" + @"arquivos\procNFSe";
							if (Util.Diretorio(caminhoProcNFSe) && Util.Diretorio(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now)))
							{
								if (File.Exists(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Substituicao-NFS" + chaveAcesso + "-procEventoNFSe.xml"))
								{ File.Delete(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Substituicao-NFS" + chaveAcesso + "-procEventoNFSe.xml"); }
								StreamWriter arqXML = File.CreateText(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Substituicao-NFS" + chaveAcesso + "-procEventoNFSe.xml");
								arqXML.Write(arquivoDescompactar);
								arqXML.Close();
								arqXML.Dispose();
							}
						}
						return File.Exists(caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Substituicao-NFS" + chaveAcesso + "-procEventoNFSe.xml") ? "200||" + caminhoProcNFSe + @"\" + string.Format("{00:MMyyyy}", DateTime.Now) + @"\Substituicao-NFS" + chaveAcesso + "-procEventoNFSe.xml" : "erro||" + response.Content;
					}
					else
					{
						return "erro||" + response.Content;
					}
				}
				else
				{
					return "erro||Arquivo assinado não localizado.";
				}
			}
			catch (Exception ex)
			{
				return "erro||" + ex.Message;
			}
		}
		//---------------------------------------------------------------------------------------------------
		public string nfseDanfe(int tpAmb, string pathPrincipal, string noSerieCert, string chaveDFSE)
        {
            Certificado cert = new Certificado();
            X509Certificate2 certificado = cert.BuscaNroSerie(noSerieCert);

            ServicePointManager.Expect100Continue = true;
            ServicePointManager.DefaultConnectionLimit = 9999;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Uses a different host pair from the other methods, again chosen by tpAmb == 2.
            var options = new RestClientOptions(util.UrlServico(tpAmb == 2 ? @"https://adn.producaorestrita.nfse.gov.br" : @"https://adn.nfse.gov.br"))
            {
                ClientCertificates = new X509CertificateCollection { certificado },
            };
            try
            {
                using var client = new RestClient(options);
                // The certificate lookup and the options are built before the try, so only errors
                // from here on are caught. Every failure is shown in a message box and returns "",
                // which callers must treat as failure.
                var request = new RestRequest(@"/danfse/" + chaveDFSE, Method.Get);                
                var response = client.Execute(request);
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string pathPDF = pathPrincipal + @"\nfseNacional\arquivos\PDF";
					if (!System.IO.Directory.Exists(pathPDF))
					{
						System.IO.Directory.CreateDirectory(pathPDF);
					}
					if (System.IO.File.Exists(pathPDF + @"\"+chaveDFSE+".pdf"))
					{ System.IO.File.Delete(pathPDF + @"\" + chaveDFSE + ".pdf"); }
					// The response bytes are written as the PDF without checking the content type.
					// Any earlier file with the same key name is replaced.
					System.IO.File.WriteAllBytes(pathPDF + @"\" + chaveDFSE + ".pdf", response.RawBytes);

					return pathPDF + @"\" + chaveDFSE + ".pdf";
                }
                else
                {
                    MessageBox.Show(response.StatusCode.ToString(), "Falha ao emitir PDF.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return "";
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Que erro é?", "Falha ao emitir PDF.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }
        }
        //---------------------------------------------------------------------------------------------------
        #endregion
        #region Validação e Assinatura Digital
        //---------------------------------------------------------------------------------------------------
        public bool ValidarArquivoXML(string pathPrincipal, string pathXML, string pathSchema)
        {
            // Line breaks are removed from the base path, and an empty path falls back to
            // Application.StartupPath for both the report and the validator.
            pathPrincipal = pathPrincipal.Trim().Replace("\r\n", "");
            bool retorno = false;
            try
            {
                string pathRetValidacao = ((pathPrincipal == string.Empty ? Application.StartupPath : pathPrincipal) + @"\nfseNacional\" + @"arquivos\retornos\retValidacao.txt");
                // Deleting the previous report keeps a stale file from being shown after a failed
                // validation that wrote no new report.
                if (File.Exists(pathRetValidacao))
                {
                    File.Delete(pathRetValidacao);
                }
                retorno = Util.ValidarXML(pathPrincipal == string.Empty ? Application.StartupPath : pathPrincipal, pathXML, pathSchema);
                // The report is shown when the validator returned false and wrote a report file.
                if (!retorno && System.IO.File.Exists(pathRetValidacao))
                {
                    StreamReader stream = new StreamReader(pathRetValidacao);
                    StringBuilder line = new StringBuilder();
                    while (stream.Peek() >= 0)
                    {
                        // Lines are rejoined with CRLF so the text box shows them on separate
                        // lines.
                        line.Append(stream.ReadLine()+"\r\n");
                    }
                    stream.Close();
                    var f = new frmMsg
                    {
                        Text = "Validação - Alerta",
                        txtMsg = { Text = line.ToString(), SelectionLength = 0 }
                    };
					f.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown to the user. The method then returns false, because
                // retorno only becomes true when the validator returns true.
                MessageBox.Show("Erro 96 - ValidarArquivoXML.\r\n" + ex.Message + "\r\n" + pathSchema, "NFSe", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            return retorno;
        }
        //---------------------------------------------------------------------------------------------------
        public string AssinarArquivoXML(string pathPrincipal, string pathArquivo, string noSerieCert, string tagURI, string nDFSe)
        {
            Certificado cert = new Certificado();
            X509Certificate2 certificado = cert.BuscaNroSerie(noSerieCert);
            string retorno = string.Empty;

			try
			{
				StreamReader arqReader = File.OpenText(pathArquivo);
				string arqTexto = arqReader.ReadToEnd();
				arqReader.Close();

				// The signer's result is returned unchanged: a path when signing produced a file,
				// otherwise the text the signer returned.
				retorno = Util.AssinarXML(pathPrincipal, pathArquivo, certificado, tagURI, nDFSe);
			}
			catch (Exception ex)
			{
				retorno += ("Erro 95 - AssinarXMLNFe.\r\n" + ex.Message + "\r\n" + pathArquivo, "NF-e", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
            return retorno;
        }
        //---------------------------------------------------------------------------------------------------
        #endregion Validação e Assinatura Digital


    }
}

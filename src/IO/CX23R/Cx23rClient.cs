/*
 * Talks to a server's HTTP API and returns parsed JSON results or open response streams.
 * CreateRequest builds each URL from the stored host, port and scheme, and attaches the shared
 * cookie container. Login stores the returned authorization key, which rebuilds that container so
 * later requests send the key as a cookie. Each network call registers cancellation callbacks that
 * abort the request or dispose its stream. The resulting exceptions are turned into
 * OperationCanceledException when the token is cancelled, and JSON parse errors become
 * InvalidDataException.
 */
#region Using directives

using Quatezo.Common.IO.SeldavikStream;
using Quatezo.Common.IO.WebSockets;
using Quatezo.Common.Model;
using Quatezo.Common.Utilities.DataBinding;
using Quatezo.Common.Utilities.JSON;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

#endregion

namespace Quatezo.Common.IO.CX23R
{
	public class Cx23rClient : INotifyPropertyChanged
	{
		/// <summary>
		/// Only stores the connection settings; no network activity happens until a request method
		/// runs. The host also serves as the cookie domain.
		/// </summary>
		public Cx23rClient(
			string host,
			int port,
			bool ssl)
		{
			_host = host;
			_port = port;
			_ssl = ssl;
		}

		private HttpWebRequest CreateRequest(
			string path)
		{
			var request = (HttpWebRequest) WebRequest.Create(
				new Uri(String.Format(
					"{0}://{1}:{2}{3}",
					_ssl ? "https" : "http",
					_host,
					_port,
					path)));

			// Login replaces the container rather than changing it, so a request uses whatever
			// container exists when it is created.
			request.CookieContainer = _cookies;
			return request;
		}

		public void DeleteFiles(
			System.Collections.Generic.IEnumerable<string> filenames)
		{
			DeleteFiles(filenames, CancellationToken.None);
		}

		public void DeleteFiles(
			System.Collections.Generic.IEnumerable<string> filenames,
			CancellationToken cancellationToken)
		{
			string path = "/api/delete_file";

			// Filenames go out as a compact JSON array of strings, such as ["a.sie","b.sie"]; an
			// empty sequence sends [].
			var requestJsonArray = new Newtonsoft.Json.Linq.JArray();
			foreach (string filename in filenames)
				requestJsonArray.Add(filename);
			var requestData = Encoding.UTF8.GetBytes(requestJsonArray.ToString(Newtonsoft.Json.Formatting.None));

			try
			{
				HttpWebRequest request = CreateRequest(path);
				request.Method = "POST";
				request.ContentType = "text/plain;charset=UTF-8";
				// The length is taken from the UTF-8 byte count, not the character count, which
				// differs for non-ASCII names.
				request.ContentLength = requestData.Length;
				// Aborting unblocks GetRequestStream and GetResponse, which then throw
				// WebException with status RequestCanceled.
				using (cancellationToken.Register(delegate { request.Abort(); }))
				{
					// Disposing the stream during a cancelled write surfaces as
					// ObjectDisposedException, which is handled below.
					using (Stream requestStream = request.GetRequestStream())
					using (cancellationToken.Register(delegate { requestStream.Dispose(); }))
					{
						requestStream.Write(requestData, 0, requestData.Length);
					}

					using (WebResponse response = request.GetResponse())
					using (Stream responseStream = response.GetResponseStream())
					using (cancellationToken.Register(delegate { responseStream.Dispose(); }))
					using (var reader = new StreamReader(responseStream, Encoding.UTF8))
					{
						string result = reader.ReadToEnd();
						var resultObject = Newtonsoft.Json.Linq.JObject.Parse(result);

						// Any result value other than "success" raises a Cx23rException that
						// carries no message.
						string resultType = resultObject.RequireString("result");
						if (resultType != "success")
							throw new Cx23rException();
					}
				}
			}
			catch (Newtonsoft.Json.JsonReaderException ex)
			{
				throw new InvalidDataException(
					"Server response contains invalid JSON",
					ex);
			}
			catch (ObjectDisposedException)
			{
				// A disposal caused by cancellation is reported as OperationCanceledException;
				// otherwise the original exception is rethrown.
				cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
			catch (WebException ex)
			{
				// Web errors other than a cancelled request propagate unchanged.
				if (ex.Status == WebExceptionStatus.RequestCanceled)
					cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
		}

		public void Login(
			string username,
			string password)
		{
			Login(username, password, CancellationToken.None);
		}

		public void Login(
			string username,
			string password,
			CancellationToken cancellationToken)
		{
			// Credentials are URL-encoded into the query string of a default GET request.
			string path = String.Format(
				"/api/sign_in?user_name={0}&password={1}",
				HttpUtility.UrlEncode(username),
				HttpUtility.UrlEncode(password));

			try
			{
				HttpWebRequest request = CreateRequest(path);

				using (cancellationToken.Register(delegate { request.Abort(); }))
				using (WebResponse response = request.GetResponse())
				using (Stream responseStream = response.GetResponseStream())
				using (cancellationToken.Register(delegate { responseStream.Dispose(); }))
				using (var reader = new StreamReader(responseStream, Encoding.UTF8))
				{
					string result = reader.ReadToEnd();
					var resultObject = Newtonsoft.Json.Linq.JObject.Parse(result);

					// Setting the key rebuilds the cookie container, so every later request
					// carries it.
					AuthorizationKey = resultObject.RequireString("authorization_key");
				}
			}
			catch (Newtonsoft.Json.JsonReaderException ex)
			{
				throw new InvalidDataException(
					"Server response contains invalid JSON",
					ex);
			}
			catch (ObjectDisposedException)
			{
				cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
			catch (WebException ex)
			{
				if (ex.Status == WebExceptionStatus.RequestCanceled)
				{
					cancellationToken.ThrowIfCancellationRequested();
				}
				else if (ex.Status == WebExceptionStatus.ProtocolError &&
					((HttpWebResponse) ex.Response).StatusCode == HttpStatusCode.Forbidden)
				{
					// Only HTTP 403 is mapped to a credentials error; other protocol errors and
					// failures fall through to the rethrow.
					throw new Cx23rException(
						"The username or password are invalid",
						ex);
				}

				throw;
			}
		}
		public ArmadaSession GetSessionInfo(
			CancellationToken cancellationToken)
		{
			try
			{
				HttpWebRequest request = CreateRequest("/api/session");

				using (cancellationToken.Register(delegate { request.Abort(); }))
				using (WebResponse response = request.GetResponse())
				using (Stream responseStream = response.GetResponseStream())
				using (cancellationToken.Register(delegate { responseStream.Dispose(); }))
				using (var reader = new StreamReader(responseStream, Encoding.UTF8))
				{
					string result = reader.ReadToEnd();
					var resultObject = Newtonsoft.Json.Linq.JObject.Parse(result);
					// The parsed object is handed to ArmadaSession unchanged.
					return new ArmadaSession(resultObject);
				}
			}
			catch (Newtonsoft.Json.JsonReaderException ex)
			{
				throw new InvalidDataException(
					"Server response contains invalid JSON",
					ex);
			}
			catch (ObjectDisposedException)
			{
				cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
			catch (WebException ex)
			{
				if (ex.Status == WebExceptionStatus.RequestCanceled)
					cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
			
		}

		public Cx23rEventStreamReader OpenEventStream()
		{
			return OpenEventStream(CancellationToken.None);
		}

		public Cx23rEventStreamReader OpenEventStream(
			CancellationToken cancellationToken)
		{
			string path = "/api/stream.eventsource";

			try
			{
				HttpWebRequest request = CreateRequest(path);

				WebResponse response;
				// The token only covers getting the response headers, because the registration is
				// disposed before the stream is returned. The response is not disposed here; the
				// returned reader owns its stream.
				using (cancellationToken.Register(delegate { request.Abort(); }))
				{
					response = request.GetResponse();
				}

				return new Cx23rEventStreamReader(
					response.GetResponseStream());
			}
			catch (WebException ex)
			{
				if (ex.Status == WebExceptionStatus.RequestCanceled)
					cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
		}

		public Stream OpenSieFileStream(
			string filename,
			out long? length)
		{
			return OpenSieFileStream(
				url: null,
				filename: filename,
				length: out length,
				cancellationToken: CancellationToken.None);
		}

		public Stream OpenSieFileStream(
			string url,
			string filename,
			out long? length)
		{
			return OpenSieFileStream(
				url: url,
				filename: filename,
				length: out length,
				cancellationToken: CancellationToken.None);
		}

		public Stream OpenSieFileStream(
			string filename,
			out long? length,
			CancellationToken cancellationToken)
		{
			return OpenSieFileStream(
				url: null,
				filename: filename,
				length: out length,
				cancellationToken: cancellationToken);
		}

		public Stream OpenSieFileStream(
			string url,
			string filename,
			out long? length,
			CancellationToken cancellationToken)
		{
			// Example: filename "run1.sie" gives "/api/test/run1/run1.sie", while url "/x/y" gives
			// "/x/y/x.sie". The url value is used unescaped.
			string path = url == null
				? String.Format(
					"/api/test/{0}/{1}",
					Uri.EscapeDataString(Path.GetFileNameWithoutExtension(filename)),
					Uri.EscapeDataString(filename))
				: url + "/x.sie";

			try
			{
				HttpWebRequest request = CreateRequest(path);

				WebResponse response;
				using (cancellationToken.Register(delegate { request.Abort(); }))
				{
					response = request.GetResponse();
				}

				try
				{
					// ContentLength is -1 when the server sends no length header; if reading it
					// throws, the length becomes null instead.
					length = response.ContentLength;
				}
				catch (Exception)
				{
					length = null;
				}

				return response.GetResponseStream();
			}
			catch (Exception)
			{
				// Any failure, including the WebException raised by an abort, becomes
				// OperationCanceledException when the token was cancelled.
				cancellationToken.ThrowIfCancellationRequested();
				throw;
			}
		}

		public SeldavikStreamReader OpenTestDataStream()
		{
			return OpenTestDataStream(CancellationToken.None);
		}

		public SeldavikStreamReader OpenTestDataStream(
			CancellationToken cancellationToken)
		{
			// The WebSocket URL uses the host without the configured port. It does not share
			// _cookies and builds its own cookie from the key.
			var client = new WebSocketClient(
				new Uri(String.Format(
					"{0}://{1}/test_stream",
					_ssl ? "wss" : "ws",
					_host)));

			if (AuthorizationKey != null)
			{
				client.CookieContainer = new CookieContainer();
				client.CookieContainer.Add(new Cookie(
					"authorization_key",
					AuthorizationKey,
					"/",
					_host));
			}

			// The token is passed through to the socket open; the returned reader owns the opened
			// stream.
			return new SeldavikStreamReader(client.OpenStream(cancellationToken));
		}

		public string AuthorizationKey
		{
			get { return _authorizationKey; }

			private set
			{
				// The callback replaces the container. When the key is null the container stays
				// empty, so later requests send no authorization cookie.
				this.SetAndNotifyIfChanged(
					ref _authorizationKey,
					value,
					PropertyChanged,
					delegate
					{
						_cookies = new CookieContainer();
						if (_authorizationKey != null)
						{
							_cookies.Add(new Cookie(
								"authorization_key",
								value,
								"/",
								_host));
						}
					},
					"AuthorizationKey");
			}
		}

		/// <summary>
		/// Starts empty, so requests made before Login carry no authorization cookie.
		/// </summary>
		private CookieContainer _cookies = new CookieContainer();
		private string _host;
		private int _port;
		private bool _ssl;
		private string _authorizationKey;

		public event PropertyChangedEventHandler PropertyChanged;
	}
}

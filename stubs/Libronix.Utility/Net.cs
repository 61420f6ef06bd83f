// Stand-in for the outside Libronix.Utility.Net and Libronix.Utility.Json.Web libraries: a small JSON
// web service client over HttpClient, with only the members that the sync library calls.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Libronix.Utility.Json;
using Libronix.Utility.Net;
using Libronix.Utility.Threading;

namespace Libronix.Utility.Net
{
	public class WebServiceException : Exception
	{
		public WebServiceException(string message, Exception innerException = null)
			: base(message, innerException)
		{
		}
	}

	public class WebServiceRequestSettings
	{
		public string ConnectionGroupName { get; set; }
	}

	public class WebServiceRequestBase
	{
		internal WebServiceRequestBase(Uri uri) => Uri = uri;

		public Uri Uri { get; }
		internal HttpMethod Method { get; set; } = HttpMethod.Get;
		internal bool CompressesContent { get; set; }
		internal object Content { get; set; }
		internal JsonOutputSettings ContentSettings { get; set; }
		internal WebHeaderCollection Headers { get; } = new WebHeaderCollection();

		public WebServiceRequestBase WithAdditionalHeaders(WebHeaderCollection headers)
		{
			Headers.Add(headers);
			return this;
		}
	}

	public sealed class AutoWebServiceRequest<T> : WebServiceRequestBase
		where T : new()
	{
		internal AutoWebServiceRequest(Uri uri, JsonInputSettings inputSettings)
			: base(uri)
		{
			m_inputSettings = inputSettings;
		}

		public AutoWebServiceRequest<T> WithPostMethod()
		{
			Method = HttpMethod.Post;
			return this;
		}

		public AutoWebServiceRequest<T> WithContentCompression(bool compresses)
		{
			CompressesContent = compresses;
			return this;
		}

		public AutoWebServiceRequest<T> WithJsonContent(object content, JsonOutputSettings settings)
		{
			Content = content;
			ContentSettings = settings;
			return this;
		}

		public T GetResponse(IWorkState state) => GetResponseAsync(state).GetAwaiter().GetResult();

		// Sets the response's property named after the HTTP status: a bool to true, a string to the body,
		// any other type to the body read as JSON (a WebServiceException when it does not read).
		public async Task<T> GetResponseAsync(IWorkState state)
		{
			using (var cancellation = new CancellationTokenSource())
			using (state == null ? null : new Timer(_ => { if (state.Canceled) cancellation.Cancel(); }, null, 100, 100))
			using (var message = new HttpRequestMessage(Method, Uri))
			{
				foreach (string name in Headers.AllKeys)
					message.Headers.TryAddWithoutValidation(name, Headers[name]);
				if (Content != null)
				{
					byte[] content = CompressesContent ? Content.ToCompressedJson(ContentSettings) : Encoding.UTF8.GetBytes(Content.ToJson(ContentSettings));
					message.Content = new ByteArrayContent(content);
					message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
					if (CompressesContent)
						message.Content.Headers.ContentEncoding.Add("gzip");
				}

				HttpResponseMessage response;
				string body;
				try
				{
					response = await s_client.SendAsync(message, cancellation.Token).ConfigureAwait(false);
					body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
				{
					throw new WebServiceException(ex.Message, ex);
				}

				var result = new T();
				var property = typeof(T).GetProperty(response.StatusCode.ToString(), BindingFlags.Public | BindingFlags.Instance);
				if (property != null)
				{
					if (property.PropertyType == typeof(bool))
						property.SetValue(result, true);
					else if (property.PropertyType == typeof(string))
						property.SetValue(result, body);
					else
					{
						try
						{
							property.SetValue(result, typeof(JsonUtility).GetMethod(nameof(JsonUtility.FromJson)).MakeGenericMethod(property.PropertyType).Invoke(null, new object[] { body, m_inputSettings }));
						}
						catch (TargetInvocationException ex)
						{
							throw new WebServiceException("The response does not read: " + ex.InnerException.Message, ex.InnerException);
						}
					}
				}
				return result;
			}
		}

		private static readonly HttpClient s_client = new HttpClient();

		private readonly JsonInputSettings m_inputSettings;
	}
}

namespace Libronix.Utility.Json.Web
{
	public class JsonWebServiceClientSettings
	{
		public WebServiceRequestSettings RequestSettings { get; set; }
		public JsonInputSettings JsonInputSettings { get; set; }
	}

	public abstract class JsonWebServiceClientBase
	{
		protected JsonWebServiceClientBase(Uri baseUri, JsonWebServiceClientSettings settings)
		{
			m_baseUri = baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
			m_settings = settings;
		}

		protected AutoWebServiceRequest<T> CreateRequest<T>(params string[] path)
			where T : new()
		{
			var request = new AutoWebServiceRequest<T>(new Uri(m_baseUri, string.Join("/", path)), m_settings?.JsonInputSettings);
			OnRequestCreated(request);
			return request;
		}

		protected virtual void OnRequestCreated(WebServiceRequestBase request)
		{
		}

		private readonly Uri m_baseUri;
		private readonly JsonWebServiceClientSettings m_settings;
	}

	// A sign-in concern of the outside library: a plain stand-in base for the V3 document responses.
	public class LorvinixAuthenticationWebServiceResponse
	{
	}
}

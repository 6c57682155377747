using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace LorsaRa.Common.ServerTools
{
	public static partial class Helper
	{
		/// <summary>
		/// The text that a GET request to <paramref name="url"/> answers, through <paramref name="proxy"/>
		/// when given and with <paramref name="referer"/> as the referring page when given.
		/// </summary>
		/// <exception cref="HttpRequestException">The request failed or was answered with an error.</exception>
		public static async Task<string> GetResponseAsync(string url, IWebProxy proxy, string referer)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(url, nameof(url));

			using (var handler = new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null })
			using (var client = new HttpClient(handler))
			using (var request = new HttpRequestMessage(HttpMethod.Get, url))
			{
				request.Headers.UserAgent.ParseAdd("LorsaRa");
				if (!string.IsNullOrEmpty(referer))
				{
					request.Headers.Referrer = new System.Uri(referer);
				}
				using (var response = await client.SendAsync(request).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				}
			}
		}
	}
}

namespace Framework.Core.Utils;

using System.Net.Http.Json;

/// <summary>
/// Posts JSON to the base URL joined with an API name and reads the JSON answer.
/// </summary>
public class RestUtil(string? sBaseUrl)
{
	static readonly HttpClient m_client = new();

	public async Task<T?> PostAsync<T>(string sApi, object body)
	{
		using var res = await m_client.PostAsJsonAsync($"{sBaseUrl?.TrimEnd('/')}/{sApi}", body);
		res.EnsureSuccessStatusCode();
		return await res.Content.ReadFromJsonAsync<T>();
	}
}

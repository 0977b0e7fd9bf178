extern alias UsersStub;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using Framework.Core.DB;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace TalvoVia.Tests;

/// <summary>
/// The real server Program on its own temporary database, with the users stand-in running on a
/// loopback port; clients carry tokens signed in at the stand-in.
/// </summary>
public sealed class TestServer : WebApplicationFactory<Program>
{
	static readonly WebApplicationFactory<UsersStub::Program> m_users = StartUsers();
	static readonly string m_usersUrl = m_users.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
	readonly string m_dbFile = Path.Combine(Path.GetTempPath(), $"talvovia-test-{Guid.NewGuid()}.db");

	static TestServer()
	{
		// Under the test host the server is not the entry assembly; make it so, as when it runs.
		Assembly.SetEntryAssembly(typeof(Program).Assembly);
		// Child rows for the record sync tests; registered before any database model is built.
		DynamicDbTableProvider.Register<Inventory>("Inventory");
	}

	static WebApplicationFactory<UsersStub::Program> StartUsers()
	{
		var users = new WebApplicationFactory<UsersStub::Program>();
		users.UseKestrel(0);
		users.StartServer();
		return users;
	}

	protected override void ConfigureWebHost(IWebHostBuilder builder)
	{
		builder.UseSetting("ConnectionStrings:Default", $"Data Source={m_dbFile};Pooling=false");
		builder.UseSetting("LeaderBoard:UsersAPI", m_usersUrl);
	}

	public IDbRepository<DynamicDbContext> DbRepo => Services.GetRequiredService<IDbRepository<DynamicDbContext>>();

	public async Task<HttpClient> As(string sUser)
	{
		var client = CreateClient();
		var token = await new HttpClient().GetStringAsync($"{m_usersUrl}/signin/{sUser}");
		client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
		return client;
	}

	public override async ValueTask DisposeAsync()
	{
		await base.DisposeAsync();
		File.Delete(m_dbFile);
	}
}

public class Item
{
	public int Id { get; set; }
	public string? Name { get; set; }
}

public class Inventory : TalvoVia.Shared.Data.GameDataBase
{
	public int Gold { get; set; }
	public List<Item> Items { get; set; } = new();
}

static class HttpEx
{
	public static async Task<T> Post<T>(this HttpClient client, string sUrl, object body)
	{
		var res = await client.PostAsJsonAsync(sUrl, body);
		res.EnsureSuccessStatusCode();
		return (await res.Content.ReadFromJsonAsync<T>())!;
	}
}

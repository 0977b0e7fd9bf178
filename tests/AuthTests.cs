/*
 * Tests the two ways DynamicAuthorizeAttribute lets a caller in, a role named on the attribute and
 * a role granted at startup per controller/method key, and the 403 and 401 answers when neither
 * applies. It also checks that a DynamicController class nobody registered gets no route, even
 * when its assembly is added as an application part.
 */
using System.Net;
using System.Net.Http.Json;
using Framework.Core.Controller;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace TalvoVia.Tests;

public class AuthTests
{
	[Fact]
	public async Task RoleRules_OwnRoles_GrantedRoles_None()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");
		var admin = await server.As("admin");

		// The attribute's own role.
		var all = await alice.PostAsJsonAsync("/Scores/all", new { boardName = "Main", count = 5 });
		Assert.Equal(HttpStatusCode.OK, all.StatusCode);
		// Roles granted at startup under "scores/boards" and "analytic/info".
		Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/Scores/boards")).StatusCode);
		Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/Analytic/info")).StatusCode);
		// Neither.
		Assert.Equal(HttpStatusCode.Forbidden, (await alice.GetAsync("/Scores/boards")).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await alice.GetAsync("/Analytic/info")).StatusCode);
		// A client from CreateClient carries no token, so the filter answers with a challenge,
		// which is 401.
		Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/Scores/boards")).StatusCode);
	}

	[Fact]
	public async Task DynamicControllerThatNothingRegistered_IsNotServed()
	{
		await using var server = new TestServer();
		// Adding this assembly makes UnregisteredController a candidate; PopulateFeature drops it
		// because Register was never called for it, so its route answers 404.
		var client = server.WithWebHostBuilder(obj => obj.ConfigureServices(services =>
			services.AddControllers().AddApplicationPart(typeof(AuthTests).Assembly))).CreateClient();

		Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Unregistered")).StatusCode);
	}
}

/// <summary>
/// DynamicController without a name leaves the [controller] route, so the path would be
/// "/Unregistered".
/// </summary>
[DynamicController, Route("[controller]")]
public class UnregisteredController : ControllerBase
{
	[HttpGet]
	public string Get() => "served";
}

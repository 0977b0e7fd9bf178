/*
 * Checks that a client signed in as a user reads the version JSON from /SrvVersion, while a
 * tokenless client gets 401.
 */
using System.Net;

namespace TalvoVia.Tests;

public class VersionTests
{
	[Fact]
	public async Task PlayerGetsVersionFromSettings_NoTokenGets401()
	{
		await using var server = new TestServer();
		var client = await server.As("alice");

		Assert.Equal("{\"major\":1,\"minor\":4}", await client.GetStringAsync("/SrvVersion"));
		// A plain CreateClient has no bearer header, unlike clients from As.
		Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/SrvVersion")).StatusCode);
	}
}

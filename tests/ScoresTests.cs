/*
 * Tests the leaderboard endpoints: the configured boards, a player reading and setting their own
 * score, the admin setting scores for others and deleting them, and paged listing with name
 * search. Names come back by user id, so results are compared as name, score and position.
 * ThreeScores seeds the Main board for the paging tests.
 */
using System.Net;
using System.Net.Http.Json;
using TalvoVia.Shared.Data;

namespace TalvoVia.Tests;

public class ScoresTests
{
	static object Score(string sBoard, float score) => new { boardName = sBoard, score };

	/// <summary>
	/// pos is a zero-based offset into the ranked list and count the page size, always on Main.
	/// </summary>
	static object Page(int pos, int count, string? search = null) => new { boardName = "Main", pos, count, search };

	static IEnumerable<(string, float, int)> Rows(ScorePaginationResultHelperDTO<ScoreResultDTO> page) =>
		page.Items.Select(obj => (obj.UserName, obj.Score, obj.Position));

	// alice 120, bob 300, carol 50 on Main.
	static async Task<HttpClient> ThreeScores(TestServer server)
	{
		var alice = await server.As("alice");
		await alice.Post<bool>("/Scores/set", Score("Main", 120));
		await (await server.As("bob")).Post<bool>("/Scores/set", Score("Main", 300));
		await (await server.As("carol")).Post<bool>("/Scores/set", Score("Main", 50));
		return alice;
	}

	[Fact]
	public async Task Boards_AreTheConfiguredOnes()
	{
		await using var server = new TestServer();
		var admin = await server.As("admin");

		Assert.Equal(["Main", "Weekly"], (await admin.GetFromJsonAsync<string[]>("/Scores/boards"))!);
	}

	[Fact]
	public async Task Get_BeforeAnySetGivesInitialScoreAndName_UnknownBoardNoContent()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");

		// The body is a bare JSON string with the board name; before any set, alice gets the
		// board's starting score of 10 with her name.
		var score = await alice.Post<ScoreResultDTO>("/Scores/get", "Main");
		Assert.Equal(("alice", 10f), (score.UserName, score.Score));
		Assert.Equal(HttpStatusCode.NoContent, (await alice.PostAsJsonAsync("/Scores/get", "Nope")).StatusCode);
	}

	[Fact]
	public async Task Set_AddsThenReplaces_UnknownBoardIsFalse()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");

		Assert.True(await alice.Post<bool>("/Scores/set", Score("Main", 120)));
		// A second set replaces the first even when lower: 90 replaces 120 and only one row
		// remains.
		Assert.True(await alice.Post<bool>("/Scores/set", Score("Main", 90)));
		Assert.False(await alice.Post<bool>("/Scores/set", Score("Nope", 90)));
		var page = await alice.Post<ScorePaginationResultHelperDTO<ScoreResultDTO>>("/Scores/all", Page(0, 10));
		Assert.Equal([("alice", 90f, 1)], Rows(page));
		Assert.Equal(1, page.TotalCount);
	}

	[Fact]
	public async Task SetScore_SetsTheNamedUsersScore_NotForAPlayer()
	{
		await using var server = new TestServer();
		var admin = await server.As("admin");

		Assert.True(await admin.Post<bool>("/Scores/setscore", new { user = "2", boardName = "Main", score = 300 }));
		// Only the admin may set another user's score; alice's try is 403 and bob keeps 300.
		var res = await (await server.As("alice")).PostAsJsonAsync("/Scores/setscore", new { user = "2", boardName = "Main", score = 999 });
		Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
		Assert.Equal(300f, (await (await server.As("bob")).Post<ScoreResultDTO>("/Scores/get", "Main")).Score);
	}

	[Fact]
	public async Task All_PagesHighestFirstWithNames()
	{
		await using var server = new TestServer();
		var alice = await ThreeScores(server);

		var first = await alice.Post<ScorePaginationResultHelperDTO<ScoreResultDTO>>("/Scores/all", Page(0, 2));
		Assert.Equal(3, first.TotalCount);
		// Highest score first, and Position is the one-based rank.
		Assert.Equal([("bob", 300f, 1), ("alice", 120f, 2)], Rows(first));
	}

	[Fact]
	public async Task Delete_RemovesScoresOfTheUsers_UnknownBoardIs400()
	{
		await using var server = new TestServer();
		var alice = await ThreeScores(server);
		// This replaces alice's 120 with 130, so each user still has one row; deleting users "1"
		// and "2", alice and bob, leaves carol at rank 1.
		await alice.Post<bool>("/Scores/set", Score("Main", 130));
		var admin = await server.As("admin");

		var res = await admin.PostAsJsonAsync("/Scores/delete", new { users = new[] { "1", "2" }, boardName = "Main" });
		Assert.Equal(HttpStatusCode.OK, res.StatusCode);
		Assert.Equal([("carol", 50f, 1)], Rows(await alice.Post<ScorePaginationResultHelperDTO<ScoreResultDTO>>("/Scores/all", Page(0, 10))));
		var nope = await admin.PostAsJsonAsync("/Scores/delete", new { users = new[] { "3" }, boardName = "Nope" });
		Assert.Equal(HttpStatusCode.BadRequest, nope.StatusCode);
	}

	[Fact]
	public async Task PagingAndSearchRules_PositionIsTheBoardRank()
	{
		await using var server = new TestServer();
		var alice = await ThreeScores(server);
		Task<ScorePaginationResultHelperDTO<ScoreResultDTO>> All(object page) =>
			alice.Post<ScorePaginationResultHelperDTO<ScoreResultDTO>>("/Scores/all", page);

		// Offset 2 skips bob and alice, so only carol remains, while TotalCount still counts all
		// three.
		var third = await All(Page(2, 2));
		Assert.Equal(3, third.TotalCount);
		Assert.Equal([("carol", 50f, 3)], Rows(third));
		// Search is case-insensitive: "ALI" matches alice only, and her Position stays 2, her rank
		// on the whole board.
		var ali = await All(Page(0, 2, "ALI"));
		Assert.Equal(1, ali.TotalCount);
		Assert.Equal([("alice", 120f, 2)], Rows(ali));
		// "a" matches alice and carol but not bob; offset 1 gives the second match, carol, whose
		// rank is 3.
		var secondMatch = await All(Page(1, 1, "a"));
		Assert.Equal(2, secondMatch.TotalCount);
		Assert.Equal([("carol", 50f, 3)], Rows(secondMatch));
		// A score whose user has no name does not match a search.
		await (await server.As("admin")).Post<bool>("/Scores/setscore", new { user = "5", boardName = "Main", score = 10 });
		Assert.Equal(2, (await All(Page(0, 10, "a"))).TotalCount);
	}
}

/*
 * Tests the analytic endpoints: players post events, and the admin reads per-bucket counts from
 * query, one total per stream from categorize, and the keys and filter values from info. The last
 * test writes rows straight into the database to fix bucket edges and filter places exactly.
 */
using System.Net;
using System.Net.Http.Json;
using TalvoVia.Shared.Data;

namespace TalvoVia.Tests;

public class AnalyticTests
{
	/// <summary>
	/// Three filters, so the first two fill the fixed columns and the third becomes the one child
	/// row, as checked below.
	/// </summary>
	static readonly object m_levelStart = new
	{
		key = "level_start",
		filters = new[] { new { key = "level", value = "3" }, new { key = "mode", value = "hard" }, new { key = "skin", value = "red" } },
	};

	/// <summary>
	/// Anonymous objects whose camelCase names bind to AnalyticQueryDTO, AnalyticDTO and
	/// AnalyticFilter.
	/// </summary>
	static object Query(DateTime from, DateTime to, int step, params object[] streams) =>
		new { streams, timeFrom = from, timeTo = to, timeStep = step };

	static object Stream(string key, params object[] filters) => new { key, filters };

	/// <summary>
	/// A null value makes the filter match on its key alone.
	/// </summary>
	static object Filter(string key, string? value) => new { key, value };

	[Fact]
	public async Task Record_StoresEvent_EmptyKeyIsRefused()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");

		Assert.Equal(HttpStatusCode.OK, (await alice.PostAsJsonAsync("/Analytic", m_levelStart)).StatusCode);
		var empty = await alice.PostAsJsonAsync("/Analytic", new { key = "" });
		Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
		Assert.Equal("Empty analytic key!", await empty.Content.ReadAsStringAsync());

		using var ctx = await server.DbRepo.GetCtx();
		// Reads back first filter key "level", second filter value "hard" and the only child's
		// value "red".
		var item = ctx.DB.GetTbl<AnalyticItem>().Select(obj => new { obj.FilterKey1, obj.FilterValue2, Child = obj.Filters.Single().Value }).Single();
		Assert.Equal(("level", "hard", "red"), (item.FilterKey1, item.FilterValue2, item.Child));
	}

	[Fact]
	public async Task Query_CountsPerStream_BadRangeOrStepIsRefused()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");
		var admin = await server.As("admin");
		var now = DateTime.UtcNow;
		await alice.PostAsJsonAsync("/Analytic", m_levelStart);

		// The window from now minus 30 to now plus 30 in steps of 30 gives three counts per
		// stream; the event was posted just after now, so it lands in the middle bucket, and
		// "other" has no events.
		var res = await admin.Post<double[][]>("/Analytic/query", Query(now.AddMinutes(-30), now.AddMinutes(30), 30,
			Stream("level_start"), Stream("other")));
		Assert.Equal([[0, 1, 0], [0, 0, 0]], res);

		// Equal from and to, and a zero step, are both answered 400.
		var same = await admin.PostAsJsonAsync("/Analytic/query", Query(now, now, 30, Stream("level_start")));
		var noStep = await admin.PostAsJsonAsync("/Analytic/query", Query(now, now.AddHours(1), 0, Stream("level_start")));
		Assert.Equal(HttpStatusCode.BadRequest, same.StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, noStep.StatusCode);
	}

	[Fact]
	public async Task Categorize_OneTotalPerStream_EmptyKeyIsRefused()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");
		var admin = await server.As("admin");
		var now = DateTime.UtcNow;
		await alice.PostAsJsonAsync("/Analytic", m_levelStart);
		await alice.PostAsJsonAsync("/Analytic", m_levelStart);
		await alice.PostAsJsonAsync("/Analytic", new { key = "level_end" });

		// One total per stream, in the order the streams were sent: one level_end, two
		// level_start.
		var res = await admin.Post<double[]>("/Analytic/categorize", Query(now.AddHours(-1), now.AddHours(1), 60,
			Stream("level_end"), Stream("level_start")));
		Assert.Equal([1, 2], res);

		var empty = await admin.PostAsJsonAsync("/Analytic/categorize", Query(now.AddHours(-1), now.AddHours(1), 60, Stream("")));
		Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
	}

	[Fact]
	public async Task Info_ListsKeysFiltersAndValues()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");
		var admin = await server.As("admin");
		// Two level values and one mode value, then eleven different amounts for coins, then an
		// event with no filters at all.
		foreach (var level in new[] { "10", "9" })
			await alice.PostAsJsonAsync("/Analytic", new { key = "level_start", filters = new[] { Filter("level", level), Filter("mode", "hard") } });
		for (int i = 0; i < 11; i++)
			await alice.PostAsJsonAsync("/Analytic", new { key = "coins", filters = new[] { Filter("amount", i.ToString()) } });
		await alice.PostAsJsonAsync("/Analytic", new { key = "quit" });

		var info = (await admin.GetFromJsonAsync<AnalyticInfoDTO[]>("/Analytic/info"))!.ToDictionary(obj => obj.Key);
		var levelStart = info["level_start"].Filters.ToDictionary(obj => obj.Key, obj => obj.Values);
		// The values come back as "9" then "10", not in the order posted.
		Assert.Equal(["9", "10"], levelStart["level"]);
		Assert.Equal(["hard"], levelStart["mode"]);
		// With eleven different amounts, info gives null Values for that filter instead of a list.
		Assert.Null(info["coins"].Filters.Single().Values);
		Assert.Null(info["quit"].Filters);
	}

	[Fact]
	public async Task StreamRules_Buckets_FilterPlaces_And_NullValue()
	{
		await using var server = new TestServer();
		var admin = await server.As("admin");
		var from = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		// Each item has key1 with value "1" and key2 with value "2", and optionally one child
		// filter with value "3".
		AnalyticItem Item(double minutes, string key1, string key2, string? child) => new()
		{
			Key = "ev", Time = from.AddMinutes(minutes), FilterKey1 = key1, FilterValue1 = "1", FilterKey2 = key2, FilterValue2 = "2",
			Filters = child == null ? new() : [new AnalyticFilter { Key = child, Value = "3" }],
		};
		using (var ctx = await server.DbRepo.GetCtx())
		{
			ctx.DB.AddRange(Item(0, "a", "b", "c"), Item(29.9, "b", "a", null), Item(30, "c", "x", "a"),
				Item(60, "x", "y", null), Item(60.1, "a", "b", "c"));
			await ctx.DB.SaveChangesAsync();
		}

		// Range 0 to 60 minutes in steps of 30 gives buckets starting at 0, 30 and 60; the item at
		// 60.1 falls outside.
		var res = await admin.Post<double[][]>("/Analytic/query", Query(from, from.AddMinutes(60), 30,
			Stream("ev"),
			Stream("ev", Filter("a", null)),
			Stream("ev", Filter("a", "1")),
			Stream("ev", Filter("a", "3")),
			Stream("ev", Filter("a", null), Filter("c", null))));

		// Buckets start inclusive and end exclusive; the range ends at TimeTo inclusive.
		Assert.Equal([2, 1, 1], res[0]);
		// A null value matches the key in any of the three places; a value must match in the same place.
		Assert.Equal([2, 1, 0], res[1]);
		// Only the item at minute 0 has "a" as its first key, where the value is "1".
		Assert.Equal([1, 0, 0], res[2]);
		// Only the item at minute 30 has "a" as a child, whose value is "3"; the items at minutes
		// 0 and 29.9 hold "a" in other places.
		Assert.Equal([0, 1, 0], res[3]);
		// Several filters combine as AND.
		Assert.Equal([1, 1, 0], res[4]);
	}
}

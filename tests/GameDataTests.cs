/*
 * Tests the game data endpoints per signed-in user: set stores, replaces or removes a record, get
 * answers it in DataStream's compressed form, and the keys call lists the caller's keys. The last
 * test drives GameDataRepository directly with a type that has child rows to check how
 * DBRecordUpdater's sorting reaches the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Framework.Utils;
using TalvoVia.Core.GameData;
using TalvoVia.Shared.Data;

namespace TalvoVia.Tests;

public class GameDataTests
{
	/// <summary>
	/// dataType names the stored game data type; data is the compressed string, or null or empty.
	/// </summary>
	static object Set(string sKey, string? sData, string sType = "GlobalData") => new { dataType = sType, key = sKey, data = sData };

	static string? Progress(string sValue) => DataStream.WriteComp(new GlobalData { Value = sValue });

	static async Task<GlobalData?> Get(HttpClient client, string sKey)
	{
		var res = await client.PostAsJsonAsync("/GameData/get", Set(sKey, null));
		// With no stored record the answer is 204, mapped to null so ReadComp returns null.
		return DataStream.ReadComp<GlobalData>(res.StatusCode == HttpStatusCode.NoContent ? null : await res.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task Set_StoresReplacesAndRemoves_UnknownTypeIsFalse()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");

		Assert.True(await alice.Post<bool>("/GameData/set", Set("progress", Progress("level 3"))));
		Assert.True(await alice.Post<bool>("/GameData/set", Set("progress", Progress("level 4"))));
		Assert.Equal("level 4", (await Get(alice, "progress"))!.Value);
		// An empty data string removes the stored record, so a later get finds nothing.
		Assert.True(await alice.Post<bool>("/GameData/set", Set("progress", "")));
		Assert.Null(await Get(alice, "progress"));
		// An unknown type makes set answer false, whereas get answers 400 for it.
		Assert.False(await alice.Post<bool>("/GameData/set", Set("progress", Progress("x"), "Unknown")));
	}

	[Fact]
	public async Task Get_AnswersOwnDataOnly_UnknownTypeIs400()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");
		var bob = await server.As("bob");
		await alice.Post<bool>("/GameData/set", Set("progress", Progress("level 3")));

		var data = await Get(alice, "progress");
		// The row carries the caller's id from the token, "1" for alice, and the key sent.
		Assert.Equal(("level 3", "1", "progress"), (data!.Value, data.UserId, data.Key));
		// Another user reading the same key gets nothing.
		Assert.Null(await Get(bob, "progress"));
		Assert.Equal(HttpStatusCode.BadRequest, (await alice.PostAsJsonAsync("/GameData/get", Set("progress", null, "Unknown"))).StatusCode);
	}

	[Fact]
	public async Task Keys_ListsOwnKeysOnly()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");
		var bob = await server.As("bob");
		await alice.Post<bool>("/GameData/set", Set("progress", Progress("a")));
		await alice.Post<bool>("/GameData/set", Set("settings", Progress("b")));
		await bob.Post<bool>("/GameData/set", Set("bob", Progress("c")));

		Assert.Equal(["progress", "settings"], await alice.Post<string[]>("/GameData", new { }));
	}

	[Fact]
	public async Task Set_TypeNamedInTheClientsAssemblyStillLoads()
	{
		await using var server = new TestServer();
		var alice = await server.As("alice");
		// Written by hand because WriteComp adds no $type when the declared and stored types
		// match; this $type names an assembly other than the one holding GlobalData.
		var json = "{\"$type\":\"TalvoVia.Shared.Data.GlobalData, Assembly-CSharp\",\"Value\":\"level 5\"}";
		var mem = new MemoryStream();
		// The gzip stream is disposed before ToArray so its final block is written to mem.
		using (var zip = new System.IO.Compression.GZipStream(mem, System.IO.Compression.CompressionMode.Compress))
			zip.Write(Encoding.UTF8.GetBytes(json));

		Assert.True(await alice.Post<bool>("/GameData/set", Set("progress", Convert.ToBase64String(mem.ToArray()))));
		Assert.Equal("level 5", (await Get(alice, "progress"))!.Value);
	}

	[Fact]
	public async Task SyncRules_Add_Change_Unchanged_Remove_ChildRows()
	{
		await using var server = new TestServer();
		var repo = new GameDataRepository<Inventory>(server.DbRepo);
		async Task<Inventory?> Load() => DataStream.ReadComp<Inventory>(await repo.GetDataAsync("1", "inv"));
		Task<bool> Save(Inventory? inv) => repo.SetDataAsync("1", "inv", DataStream.WriteComp(inv)!);

		await Save(new Inventory { Gold = 5, Items = [new() { Name = "sword" }, new() { Name = "shield" }] });
		var inv = (await Load())!;
		Assert.Equal(["sword", "shield"], inv.Items.Select(obj => obj.Name));

		// Changed values, a changed child, a removed child and a new child.
		inv.Gold = 7;
		inv.Items[0].Name = "axe";
		inv.Items.RemoveAt(1);
		inv.Items.Add(new Item { Name = "bow" });
		await Save(inv);
		var changed = (await Load())!;
		Assert.Equal(7, changed.Gold);
		// The kept child keeps its stored Id and new name, the shield row is gone, and bow is new,
		// so its Id is replaced by 0 for the comparison.
		Assert.Equal([(inv.Items[0].Id, "axe"), (0, "bow")], changed.Items.Select(obj => (obj.Name == "bow" ? 0 : obj.Id, obj.Name)));

		// Unchanged: nothing differs, so nothing is written.
		var updater = new Framework.Core.DB.DBRecordUpdater();
		// Sync copies Ids from the stored rows and finds no value differing, so it returns false
		// and queues no row.
		Assert.False(updater.Sync(await Load(), changed));
		Assert.Empty(updater.Added.Concat(updater.Changed).Concat(updater.Removed));

		// No new record: the stored one and its child rows are removed.
		await repo.SetDataAsync("1", "inv", "");
		Assert.Null(await Load());
		using var ctx = await server.DbRepo.GetCtx();
		Assert.Empty(ctx.DB.Set<Item>());
	}
}

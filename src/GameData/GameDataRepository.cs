/*
 * Stores one T per user and key. Setting deserializes the incoming string into T, stamps it with
 * the user and key, diffs it against the stored record and saves only the differences. Getting
 * loads the stored record with its collection properties and serializes it back. Each database
 * access opens and disposes its own context.
 */
namespace TalvoVia.Core.GameData;

using Framework.Core.DB;
using Framework.Utils;
using TalvoVia.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Reflection;

public class GameDataRepository<T> : IGameDataRepository<T> where T : GameDataBase
{
	private readonly IDbRepository<DynamicDbContext> m_dbRepo;

	public GameDataRepository(IDbRepository<DynamicDbContext> dbRepo)
	{
		m_dbRepo = dbRepo;
	}

	public async Task<bool> SetDataAsync(string sUserId, string sKey, string sData)
	{
		// An empty user id throws rather than reading or writing rows without an owner.
		if (string.IsNullOrEmpty(sUserId))
			throw new Exception($"Invalid user!");

		// The JSON binder is given the assemblies that AssyCollector returns for the entry
		// assembly, minus system assemblies and any whose name contains "Framework". The binder is
		// active only inside the following using block.
		AutoMapperJsonBinder autoBinder = new AutoMapperJsonBinder();
		autoBinder.ForceAssemblies.AddRange(AssyCollector.Get(Assembly.GetEntryAssembly(),
			(obj) => !AssyCollector.IsSystemAssy(obj) && !obj.Contains("Framework")));

		T? data = null;
		using (new CustomJsonBinderSetter(autoBinder))
		{
			data = DataStream.ReadComp<T>(sData);
		}

		// User and key are overwritten from the arguments, so whatever the payload contains for
		// them is ignored.
		if (data != null)
		{
			data.UserId = sUserId;
			data.Key = sKey;
		}

		var dbData = await GetDBRecord(sUserId, sKey);
		var updt = new DBRecordUpdater();
		// The context is opened only when Sync reports changes. Additions, updates and removals
		// are then saved together in one SaveChangesAsync call.
		if (updt.Sync(data, dbData))
		{
			using var ctx = await m_dbRepo.GetCtx();
			ctx.DB.AddRange(updt.Added);
			ctx.DB.UpdateRange(updt.Changed);
			ctx.DB.RemoveRange(updt.Removed);
			await ctx.DB.SaveChangesAsync();
		}

		return true;
	}

	public async Task<string> GetDataAsync(string sUserId, string sKey)
	{
		if (string.IsNullOrEmpty(sUserId))
			throw new Exception($"Invalid user!");

		var dbData = await GetDBRecord(sUserId, sKey);

		return DataStream.WriteComp<T>(dbData);
	}

	public async Task<List<string>> GetDataKeysAsync(string sUserId)
	{
		if (string.IsNullOrEmpty(sUserId))
			throw new Exception($"Invalid user!");

		using var ctx = await m_dbRepo.GetCtx();
		return await ctx.DB.GetTbl<T>()
			.Where(obj => obj.UserId == sUserId)
			.Select(obj => obj.Key).ToListAsync();
	}

	protected async Task<T?> GetDBRecord(string sUserId, string sKey)
	{
		using var ctx = await m_dbRepo.GetCtx();
		IQueryable<T> res = ctx.DB.GetTbl<T>();

		// Every collection-typed property is eager-loaded so that Sync and serialization see the
		// children. String is excluded because it implements IEnumerable. Includes go only one
		// level deep.
		var props = typeof(T).GetProperties().Where(obj =>
			typeof(System.Collections.IEnumerable).IsAssignableFrom(obj.PropertyType) &&
			obj.PropertyType != typeof(string));
		foreach (var prop in props)
		{
			res = res.Include(prop.Name);
		}

		// The first matching row is taken, with no ordering applied.
		return await res.FirstOrDefaultAsync(obj => obj.UserId == sUserId && obj.Key == sKey);
	}
}

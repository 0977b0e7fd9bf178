namespace Framework.Core.DB;

using System.Collections;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Process-wide list of the entity types to store, each with its table name (null: the default)
/// and the rows that a new database starts with.
/// </summary>
public static class DynamicDbTableProvider
{
	internal static readonly ConcurrentDictionary<Type, (string? Name, object[] Rows)> Tables = new();

	public static void Register<T>(string? sTableName, params T[] initialRows) where T : class =>
		Tables[typeof(T)] = (sTableName, initialRows.Cast<object>().ToArray());
}

/// <summary>
/// A context whose model is the registered types, each in its table.
/// </summary>
public class DynamicDbContext(DbContextOptions<DynamicDbContext> options) : DbContext(options)
{
	public DbSet<T> GetTbl<T>() where T : class => Set<T>();

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		foreach (var (type, (sName, rows)) in DynamicDbTableProvider.Tables)
		{
			var entity = modelBuilder.Entity(type);
			if (sName != null) entity.ToTable(sName);
			entity.HasData(rows);
		}
	}
}

public interface IDbRepository<TCtx> where TCtx : DbContext
{
	Task<DbCtx<TCtx>> GetCtx();
}

public sealed class DbCtx<TCtx>(TCtx db) : IDisposable where TCtx : DbContext
{
	public TCtx DB { get; } = db;

	public void Dispose() => DB.Dispose();
}

/// <summary>
/// Hands out a new context per call; the first call creates the schema.
/// </summary>
public class DbRepository<TCtx>(IDbContextFactory<TCtx> factory) : IDbRepository<TCtx> where TCtx : DbContext
{
	Task? m_created;

	public async Task<DbCtx<TCtx>> GetCtx()
	{
		var db = await factory.CreateDbContextAsync();
		await (m_created ??= db.Database.EnsureCreatedAsync());
		return new(db);
	}
}

/// <summary>
/// Compares a new record with the stored one and sorts the rows to write into Added, Changed and
/// Removed. Rows are identified by their Id; child rows are those in collection properties.
/// </summary>
public class DBRecordUpdater
{
	const string KeyName = "Id";

	public List<object> Added { get; } = new();
	public List<object> Changed { get; } = new();
	public List<object> Removed { get; } = new();

	public bool Sync(object? newRecord, object? storedRecord)
	{
		if (storedRecord == null)
		{
			if (newRecord == null) return false;
			Added.Add(newRecord);
			return true;
		}
		if (newRecord == null)
		{
			Remove(storedRecord);
			return true;
		}
		// The new record is written whole when it or any child row differs, so that its child
		// rows keep their link to it.
		if (!SyncValues(newRecord, storedRecord)) return false;
		Changed.Add(newRecord);
		return true;
	}

	bool SyncValues(object newRow, object storedRow)
	{
		bool bDiff = false;
		foreach (var prop in newRow.GetType().GetProperties().Where(obj => obj.CanWrite))
		{
			if (prop.Name == KeyName)
				prop.SetValue(newRow, prop.GetValue(storedRow));
			else if (IsRows(prop.PropertyType))
				bDiff |= SyncRows((IEnumerable?)prop.GetValue(newRow), (IEnumerable?)prop.GetValue(storedRow));
			else if (prop.PropertyType.IsValueType || prop.PropertyType == typeof(string))
				bDiff |= !Equals(prop.GetValue(newRow), prop.GetValue(storedRow));
		}
		return bDiff;
	}

	bool SyncRows(IEnumerable? newRows, IEnumerable? storedRows)
	{
		var stored = storedRows?.Cast<object>().ToList() ?? new();
		bool bDiff = false;
		foreach (var row in newRows?.Cast<object>() ?? [])
		{
			var match = stored.FirstOrDefault(obj => Equals(Key(obj), Key(row)));
			if (match == null)
			{
				Added.Add(row);
				bDiff = true;
				continue;
			}
			stored.Remove(match);
			bDiff |= SyncValues(row, match);
		}
		stored.ForEach(Remove);
		return bDiff || stored.Any();
	}

	void Remove(object row)
	{
		Removed.Add(row);
		foreach (var prop in row.GetType().GetProperties().Where(obj => IsRows(obj.PropertyType)))
			foreach (var child in (IEnumerable?)prop.GetValue(row) ?? Array.Empty<object>())
				Remove(child);
	}

	static object? Key(object row) => row.GetType().GetProperty(KeyName)?.GetValue(row);

	static bool IsRows(Type type) => typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string);
}

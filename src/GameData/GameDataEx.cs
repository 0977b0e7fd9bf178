/*
 * Registers a game data type T. It sets up T's table, maps T's class name to its repository
 * service type, registers the scoped repository and registers the controller.
 */
namespace TalvoVia.Core.GameData;

using TalvoVia.Shared.Data;
using Framework.Core.DB;
using Microsoft.Extensions.DependencyInjection;
using Framework.Core.Controller;
using Microsoft.EntityFrameworkCore;

public static class GameDataEx
{
	public static void AddGameData<T>(this IServiceCollection services, string? sTableName = null) where T : GameDataBase
	{
		var sDataType = typeof(T).Name;

		// With no name given, a type called Score would get the table "GameData_Score".
		sTableName ??= $"GameData_{sDataType}";
		DynamicDbTableProvider.Register<T>(sTableName);
		GameDataRepoProvider.Register<IGameDataRepository<T>>(sDataType);

		services.AddScoped<IGameDataRepository<T>>(x => new GameDataRepository<T>(x.GetService<IDbRepository<DynamicDbContext>>()));

		// Only GlobalData types are also exposed as IGameDataBaseRepository. If several are added,
		// resolving the single service returns the last registration.
		if (typeof(GlobalData).IsAssignableFrom(typeof(T)))
		{
			services.AddScoped<IGameDataBaseRepository>(x => x.GetService<IGameDataRepository<T>>());
		}

		DynamicControllerProvider.Register<GameDataController>();
	}
}

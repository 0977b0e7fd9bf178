/*
 * Holds a process-wide map from data type name to repository service type. The map is filled
 * during startup registration and used per request to resolve a repository from the request's
 * service provider.
 */
namespace TalvoVia.Core.GameData;

public class GameDataRepoProvider
{
	static GameDataRepoProvider? m_singleton = null;
	public static GameDataRepoProvider Singleton { get { if (m_singleton == null) m_singleton = new(); return m_singleton; } }

	public static void Register<T>(string sDataType) where T : IGameDataBaseRepository
	{
		Register(sDataType, typeof(T));
	}
	public static void Register(string sDataType, Type repoType)
	{
		if (string.IsNullOrEmpty(sDataType) || repoType == null)
			throw new ArgumentException($"Data type or repo not provided!");

		// Registering the same name and type again does nothing. Registering a different type
		// under an existing name throws.
		if(Singleton.m_mapData2Repo.TryGetValue(sDataType, out var registeredType))
		{
			if (registeredType == repoType) return;
			throw new ArgumentException($"Data type [{sDataType}] already registered!");
		}

		Singleton.m_mapData2Repo.Add(sDataType, repoType);
	}
	public static IGameDataBaseRepository? GetRepo(string sDataType, IServiceProvider service)
	{
		// Names match case-sensitively. An unknown name returns null, which the controller turns
		// into false or a 400.
		if(!Singleton.m_mapData2Repo.TryGetValue(sDataType, out var type))
			return null;

		return (IGameDataBaseRepository?)service.GetService(type);
	}

	Dictionary<string, Type> m_mapData2Repo = new();
}

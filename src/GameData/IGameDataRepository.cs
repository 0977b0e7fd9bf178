namespace TalvoVia.Core.GameData;

using TalvoVia.Shared.Data;

/// <summary>
/// The repository of one GameDataBase type, resolved by its type name.
/// </summary>
public interface IGameDataRepository<T> : IGameDataBaseRepository where T : GameDataBase
{
}

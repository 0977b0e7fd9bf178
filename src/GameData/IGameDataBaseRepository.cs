/*
 * Contract for storing and reading per-user string data by key and listing a user's keys.
 */
namespace TalvoVia.Core.GameData
{
    public interface IGameDataBaseRepository
    {
        Task<bool> SetDataAsync(string sUserId, string sKey, string sData);
        Task<string?> GetDataAsync(string sUserId, string sKey);
        Task<List<string>> GetDataKeysAsync(string sUserId);
    }
}

/*
 * Contract for board scores, generic over the result type: read or update a user's score, page
 * through scores, list boards, delete users' scores.
 */
using TalvoVia.Shared.Data;

namespace TalvoVia.Core.Scores
{
    public interface IScoresRepository<TR> where TR : ScoreResultDTO
    {
        Task<TR?> GetScoreAsync(string sUserId, string sBoardName);
        Task<bool> UpdtScoreAsync(string sUserId, ScoreDTO score);
        Task<ScorePaginationResultHelperDTO<TR>> GetScoresAsync(string sUserId, ScoresRequestDTO reqDTO);
        Task<string[]> GetBoardsAsync();
        Task DeleteAsync(string[] users, string sBoardName);
    }
}

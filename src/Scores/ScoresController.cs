/*
 * Serves leaderboard score operations over HTTP by passing each request to an injected
 * IScoresRepository<TR>. Any exception from the repository becomes a 400 response. Actions that
 * act on the caller's own scores read the user id from the NameIdentifier claim. The setscore and
 * delete actions act on user ids named in the request body, under roles that
 * RegisterLeaderboardAuth registers.
 */
using Framework.Core.Auth;
using Framework.Core.Controller;
using Microsoft.AspNetCore.Mvc;
using TalvoVia.Shared.Data;
using System.Security.Claims;

namespace TalvoVia.Core.Scores
{
    [ApiController]
    [DynamicController("Scores")]
    public class ScoresController<TR> : ControllerBase
        where TR : Shared.Data.ScoreResultDTO
    {
        private readonly IScoresRepository<TR> m_repo;

#pragma warning disable CS8618
        /// <summary>
        /// The repository comes from the scoped factory that AddLeaderboard registers, so each
        /// request gets its own instance.
        /// </summary>
        public ScoresController(IScoresRepository<TR> repo)
#pragma warning restore CS8618
        {
            m_repo = repo;
        }

        [HttpPost("get")]
        [AuthorizeByRole("TalvoViaUser")]
        public async Task<ActionResult<TR>> GetScoreAsync([FromBody] string sBoardName)
        {
            try
            {
                // FindFirstValue returns null when the token has no NameIdentifier claim, and that
                // null is passed on to the repository as the user id.
                string sUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
                return await m_repo.GetScoreAsync(sUserId, sBoardName);
            }
            catch (Exception)
            {
                // The exception detail is discarded, so the client sees only a bare 400.
                return BadRequest();
            }
        }

        [HttpPost("set")]
        [AuthorizeByRole("TalvoViaUser")]
        public async Task<ActionResult<bool>> SetScoreAsync(ScoreDTO scoreDTO)
        {
            try
            {
                string sUserId = User.FindFirstValue(ClaimTypes.NameIdentifier); 
                return await m_repo.UpdtScoreAsync(sUserId, scoreDTO);
            }
            catch (Exception)
            {
                return BadRequest();
            }
        }

        [HttpPost("setscore")]
        [DynamicAuthorize()]
        public async Task<ActionResult<bool>> SetScore(SetScoreRequestDTO scoreDTO)
        {
            try
            {
                // The target user comes from the body rather than the caller's claims, which lets
                // an authorized caller set another user's score.
                return await m_repo.UpdtScoreAsync(scoreDTO.User, scoreDTO);
            }
            catch (Exception)
            {
                return BadRequest();
            }
        }

        [HttpPost("all")]
        [DynamicAuthorize("TalvoViaUser")]
        public async Task<ActionResult<ScorePaginationResultHelperDTO<TR>>> All(ScoresRequestDTO reqDTO)
        {
            try
            {
                string sUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
                return await m_repo.GetScoresAsync(sUserId, reqDTO);
            }
            catch(Exception)
            {
                return BadRequest();
            }
        }

        [HttpGet("boards")]
        [DynamicAuthorize()]
        public async Task<ActionResult<string[]>> Boards()
        {
            try
            {
                return await m_repo.GetBoardsAsync();
            }
            catch (Exception e)
            {
                // Unlike the other actions, this one returns the exception message in the 400
                // body.
                return BadRequest(e.Message);
            }
        }

        [HttpPost("delete")]
        [DynamicAuthorize()]
        public async Task<ActionResult> Delete(DeleteScoresRequestDTO reqDTO)
        {
            try
            {
                // Removes the scores of every listed user on the single board that is named.
                await m_repo.DeleteAsync (reqDTO.Users, reqDTO.BoardName);
                return Ok();
            }
            catch (Exception)
            {
                return BadRequest();
            }
        }
    }
}

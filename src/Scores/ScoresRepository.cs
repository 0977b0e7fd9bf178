/*
 * Stores and reads per-user scores on named leaderboards through EF Core contexts that each method
 * opens and disposes itself, and adds user names from an external user service. Reads fetch
 * entities, turn them into DTOs with OnGetDTO, then pass the DTOs to FillUserName, which posts the
 * ids and pairs the returned names by order. Saving a user's first score on a board creates the
 * record and attaches it to the board's Scores collection. Score updates and deletes also send an
 * un-awaited "accessed" call for each user involved.
 */
using Framework.Core.DB;
using Framework.Core.Utils;
using TalvoVia.Shared.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace TalvoVia.Core.Scores
{
    /// <summary>
    /// T is the stored entity and TR the DTO returned to callers; the casts on OnGetDTO results
    /// need it to return a TR, or an InvalidCastException is thrown.
    /// </summary>
    public class ScoresRepository<T, TR> : IScoresRepository<TR>
        where T : ScoreBase, new()
        where TR : ScoreResultDTO
    {       
        public ScoresRepository(IDbRepository<DynamicDbContext> dbRepo, RestUtil userApi) =>
            (m_dbRepo, m_userApi) = (dbRepo, userApi);
        private const string UsersByIdsAPI = "getbyids";        
        private const string UsersAccessedAPI = "accessed";
        private readonly IDbRepository<DynamicDbContext> m_dbRepo;
        private readonly RestUtil m_userApi;

        /// <summary>
        /// Returns the stored score if there is one; otherwise an unsaved DTO carrying the board's
        /// InitialScore, or null when the board does not exist. Nothing is written.
        /// </summary>
        public async Task<TR> GetScoreAsync(string sUserId, string sBoardName)
        {
            if (string.IsNullOrEmpty(sUserId))
                throw new Exception("Invalid user!");

            if (string.IsNullOrEmpty(sBoardName))
                throw new Exception("Invalid board!");

            TR resDTO = null;
            T dbScore = await GetDBRecord(sUserId, sBoardName);
            if (dbScore == null)
            {
                dbScore = new T
                {
                    UserId = sUserId,
                    BoardName = sBoardName
                };

                // A second context is opened only on the no-record path, since GetDBRecord already
                // disposed its own.
                using var dbCtx = await m_dbRepo.GetCtx();
                var board = await dbCtx.DB.GetTbl<Leaderboard<T>>().FirstOrDefaultAsync(obj => obj.Name == sBoardName);
                if (board == null)
                    return null;

                dbScore.Score = board.InitialScore;
            }

            resDTO = (TR)dbScore.OnGetDTO();
            await FillUserName(new[] { resDTO });
            return resDTO;
        }
        /// <summary>
        /// Includes, by name, every property whose type is a collection; string is excluded because
        /// it also implements IEnumerable.
        /// </summary>
        protected async Task<T> GetDBRecord(string sUserId, string sBoardName)
        {
            using var dbCtx = await m_dbRepo.GetCtx();
            IQueryable<T> tbl = dbCtx.DB.GetTbl<T>();
            PropertyInfo[] propInfos = typeof(T).GetProperties();
            foreach (PropertyInfo obj in propInfos.Where(obj => typeof(IEnumerable).IsAssignableFrom(obj.PropertyType) && obj.PropertyType != typeof(string)))
                tbl = tbl.Include(obj.Name);

            return await tbl.FirstOrDefaultAsync(obj => obj.UserId == sUserId && obj.BoardName == sBoardName);
        }

        public async Task<ScorePaginationResultHelperDTO<TR>> GetScoresAsync(string sUserId, ScoresRequestDTO reqDTO)
        {
            var resPagingDTO = new ScorePaginationResultHelperDTO<TR>();
            using var dbCtx = await m_dbRepo.GetCtx();
            IQueryable<T> tbl = dbCtx.DB.GetTbl<T>();
            // Without a search the board's total comes from the database; in search mode
            // TotalCount is set later from the filtered list.
            if (string.IsNullOrEmpty(reqDTO.Search)) //In search mode we cannot get the count
                resPagingDTO.TotalCount = await tbl.CountAsync(obj => obj.BoardName == reqDTO.BoardName);

            // Sorting by Score descending makes Skip and Take return pages in rank order.
            tbl = dbCtx.DB.GetTbl<T>().Where(obj => obj.BoardName == reqDTO.BoardName).OrderByDescending(obj => obj.Score);
            if (string.IsNullOrEmpty(reqDTO.Search))
                tbl = tbl.Skip(reqDTO.Pos).Take(reqDTO.Count);

            PropertyInfo[] propInfos = typeof(T).GetProperties();
            foreach (PropertyInfo obj in propInfos.Where(obj => typeof(IEnumerable).IsAssignableFrom(obj.PropertyType) && obj.PropertyType != typeof(string)))
                tbl = tbl.Include(obj.Name);

            // In search mode no paging was applied, so this loads every score on the board.
            IEnumerable<T> dbList = await tbl.ToListAsync();
            resPagingDTO.Items = dbList.Select(obj => (TR)obj.OnGetDTO()).ToArray();
            // Position is rank on the board: with Pos 20 the first item gets 21.
            for (int i = 0; i < resPagingDTO.Items.Length; i++)
                resPagingDTO.Items[i].Position = i + (string.IsNullOrEmpty(reqDTO.Search) ? reqDTO.Pos : 0) + 1;

            await FillUserName(resPagingDTO.Items);
            if (!string.IsNullOrEmpty(reqDTO.Search))
            {
                reqDTO.Search = reqDTO.Search.ToLower();
                // Search runs after paging was skipped, so every score on the board is loaded and
                // named before filtering; a row with no name from the user service does not match.
                resPagingDTO.Items = resPagingDTO.Items.Where(obj => obj.UserName?.ToLower().Contains(reqDTO.Search) == true).ToArray();
                // Matched items keep the rank they had on the full board; with 5 matches, Pos 2
                // and Count 2, items three and four are returned and TotalCount is 5.
                resPagingDTO.TotalCount = resPagingDTO.Items.Length;
                resPagingDTO.Items = resPagingDTO.Items.Skip(reqDTO.Pos).Take(reqDTO.Count).ToArray();
            }

            return resPagingDTO;
        }

        public async Task<string[]> GetBoardsAsync()
        {
            using var dbCtx = await m_dbRepo.GetCtx();
            return await dbCtx.DB.GetTbl<Leaderboard<T>>().Select(obj => obj.Name!).ToArrayAsync();
        }

        /// <summary>
        /// Returns false only when a new record would be needed and its board does not exist; an
        /// existing record is updated without checking the board.
        /// </summary>
        public async Task<bool> UpdtScoreAsync(string sUserId, ScoreDTO score)
        {
            if (string.IsNullOrEmpty(sUserId))
                throw new Exception("Invalid user!");

            if (string.IsNullOrEmpty(score.BoardName))
                throw new Exception("Invalid board!");

            bool bAdd = false;
            T dbScore = await GetDBRecord(sUserId, score.BoardName);
            if (dbScore == null)
            {
                bAdd = true;
                dbScore = new T
                {
                    UserId = sUserId,
                    BoardName = score.BoardName
                };
            }
            ArgumentNullException.ThrowIfNull(dbScore, nameof(dbScore));

            dbScore.OnUpdate(score);
            // The task is not awaited, so the save goes ahead whether or not the user service
            // answers.
            SetUserAccessed(sUserId); //No waiting

            using var dbCtx = await m_dbRepo.GetCtx();
            if (bAdd)
            {
                var board = await dbCtx.DB.GetTbl<Leaderboard<T>>()
                    .Include(obj => obj.Scores).FirstOrDefaultAsync(obj => obj.Name == score.BoardName);
                if (board == null)
                    return false;

                // The new score is linked to the board's collection and also added to the context
                // so it is inserted.
                board.Scores.Add(dbScore);
                dbCtx.DB.Update(board);
                dbCtx.DB.Add(dbScore);
            }
            else dbCtx.DB.Update(dbScore);

            await dbCtx.DB.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Accessed calls go out before the board lookup, so they are sent even when a missing
        /// board throws; users with no record are ignored and nothing is saved if none match.
        /// </summary>
        public async Task DeleteAsync(string[] users, string sBoardName)
        {
            foreach (string sUserId in users)
                SetUserAccessed(sUserId); //No waiting

            using var dbCtx = await m_dbRepo.GetCtx();
            var board = await dbCtx.DB.GetTbl<Leaderboard<T>>()
                .Where(obj => obj.Name == sBoardName).Include(iter => iter.Scores).FirstOrDefaultAsync();
            ArgumentNullException.ThrowIfNull(board, nameof(board));

            var recordsToRemove = board.Scores.Where(obj => users.Contains(obj.UserId)).ToList();
            if (recordsToRemove.Any())
            {
                recordsToRemove.ForEach(obj => board.Scores.Remove(obj));
                dbCtx.DB.Update(board);
                dbCtx.DB.RemoveRange(recordsToRemove);
                await dbCtx.DB.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Each UserId must parse as an int; int.Parse runs outside the try, so a bad id throws a
        /// FormatException. Zip stops at the shorter list, and a failed call leaves UserName unset.
        /// </summary>
        protected async Task FillUserName(IEnumerable<ScoreResultDTO> resDTO)
        {
            if (!resDTO.Any())
                return; 

            int[] userIds = resDTO.Select(obj => int.Parse(obj.UserId)).ToArray();
            try
            {
                var userNames = await m_userApi.PostAsync<List<string>>(UsersByIdsAPI, userIds);
                if (userNames != null)
                    foreach (var iter in resDTO.Zip(userNames)) iter.First.UserName = iter.Second;
            }
            catch { } //Ignore when failing to get user names
        }

        protected void SetUserAccessed(string sUserId)
        {
            try
            {
                // The catch only sees exceptions thrown before the task is returned; a fault in
                // the discarded task is not observed here.
                _ = m_userApi.PostAsync<string>(UsersAccessedAPI, sUserId); //No need for response 
            }
            catch { } //Ignore when failing to set user Accessed
        }
    }
}

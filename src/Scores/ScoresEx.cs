/*
 * Registers the leaderboard feature in dependency injection. It can take boards built in code or
 * boards read from indexed configuration keys. Both paths end in the overload that registers the
 * score and board tables, a scoped repository that also gets a REST client for the users API, and
 * the scores controller. RegisterLeaderboardAuth separately assigns roles to the controller
 * actions marked with DynamicAuthorize.
 */
using Framework.Core.Controller;
using Framework.Core.DB;
using Framework.Core.Utils;
using TalvoVia.Core.Auth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TalvoVia.Shared.Data;

namespace TalvoVia.Core.Scores
{
    public static class ScoresEx
    {
        const string TableNameKey = "LeaderBoard:TableName";
        const string UserAPIKey = "LeaderBoard:UsersAPI";

        public const string BoardsKey = "LeaderBoard:Boards";
        public const string BoardNameKey = "name";
        public const string IsAscendingKey = "isAscending";
        public const string MinLimitKey = "minLimit";
        public const string MaxLimitKey = "maxLimit";
        public const string InitialScoreKey = "initialScore";

        public static void AddLeaderboard<T, TR>(this IServiceCollection services, params Leaderboard<T>[] initialBoards)
        where T :  ScoreBase, new()
        where TR : ScoreResultDTO
        {
            // A null table name falls back to "Scores" in the main overload.
            AddLeaderboard<T, TR>(services, null, initialBoards);
        }

        public static void AddLeaderboard<T, TR>(this IServiceCollection services, IConfiguration conf)
            where T : ScoreBase, new()
            where TR : ScoreResultDTO
        {
            string sTableName = conf[TableNameKey];

            List<Leaderboard<T>> lb = new List<Leaderboard<T>>();

            // Boards are read as LeaderBoard:Boards:0:name, LeaderBoard:Boards:1:name and so on,
            // and the loop stops at the first index whose name is missing or empty. For example,
            // if entries 0 and 1 exist and 2 is absent, two boards are made, and any entry at
            // index 3 is ignored.
            var i = 0;
            while(true)
            {
                string sKeyPrefix = BoardsKey + ":" + i + ":";
                string sName = conf[sKeyPrefix + BoardNameKey];
                if (string.IsNullOrEmpty(sName))
                    break;

                Leaderboard<T> l = new Leaderboard<T>();
                // Ids start at 1, so configuration index 0 becomes board Id 1.
                l.Id = i + 1;
                l.Name = conf[sKeyPrefix + BoardNameKey];
                string temp = conf[sKeyPrefix + IsAscendingKey];
                // Keys that are absent leave the Leaderboard defaults, but a value that does not
                // parse throws and stops registration.
                if (!string.IsNullOrEmpty(temp))
                    l.IsAscending = bool.Parse(temp);

                temp = conf[sKeyPrefix + MinLimitKey];
                // float.Parse uses the current culture, so the decimal separator in the
                // configuration must match it.
                if (!string.IsNullOrEmpty(temp))
                    l.MinLimit = float.Parse(temp);

                temp = conf[sKeyPrefix + MaxLimitKey];
                if (!string.IsNullOrEmpty(temp))
                    l.MaxLimit = float.Parse(temp);

                temp = conf[sKeyPrefix + InitialScoreKey];
                if (!string.IsNullOrEmpty(temp))
                    l.InitialScore = float.Parse(temp);

                lb.Add(l);

                i++;
            }

            AddLeaderboard<T, TR>(services, sTableName, lb.ToArray());
        }

        public static void AddLeaderboard<T, TR>(this IServiceCollection services, string sTableName, params Leaderboard<T>[] initialBoards)
            where T :  ScoreBase, new()
            where TR : ScoreResultDTO
        {
            sTableName ??= "Scores";

            // The board definitions are handed to the "Leaderboards" table as its initial rows.
            DynamicDbTableProvider.Register<T>(sTableName);
            DynamicDbTableProvider.Register<Leaderboard<T>>("Leaderboards", initialBoards);

            services.AddScoped<IScoresRepository<TR>>(x => {

                IConfiguration conf = x.GetService<IConfiguration>();
                string sAPIURL = conf[UserAPIKey];
                // The users API address is read when each repository is created, not at
                // registration time.
                RestUtil? restUtil = new(sAPIURL);

                return new ScoresRepository<T, TR>(x.GetService<IDbRepository<DynamicDbContext>>(), restUtil);
            });

            DynamicControllerProvider.Register<ScoresController<TR>>();
        }

        public static void RegisterLeaderboardAuth<T>(this IServiceCollection services, params string[] roles)
            where T : ScoreResultDTO
        {

            // The get and set actions are not listed here because they use AuthorizeByRole with a
            // fixed role.
            AuthUtil.RegisterAPIAuth("ScoresController", "Boards", roles);
            AuthUtil.RegisterAPIAuth("ScoresController", "All", roles);
            AuthUtil.RegisterAPIAuth("ScoresController", "SetScore", roles);
            AuthUtil.RegisterAPIAuth("ScoresController", "Delete", roles);
        }
    }
}

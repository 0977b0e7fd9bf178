/*
 * Leaderboard data shared with clients: a stored score row carrying its user and board name, a
 * board with its sort order, limits and starting score holding its rows, and the request and
 * result shapes of the score endpoints.
 */
namespace TalvoVia.Shared.Data;

public class ScoreBase
{
	public int Id { get; set; }
	public string UserId { get; set; }
	public string BoardName { get; set; }
	public float Score { get; set; }

	/// <summary>
	/// Only UserId and Score are filled here; UserName and Position stay at their defaults.
	/// </summary>
	public virtual ScoreResultDTO OnGetDTO() => new() { UserId = UserId, Score = Score };

	/// <summary>
	/// Both methods are virtual so a derived score row can carry and copy more fields.
	/// </summary>
	public virtual void OnUpdate(ScoreDTO score) => Score = score.Score;
}

/// <summary>
/// Generic so that Scores can hold rows of a type derived from ScoreBase.
/// </summary>
public class Leaderboard<T> where T : ScoreBase
{
	public int Id { get; set; }
	public string Name { get; set; }
	public bool IsAscending { get; set; }
	public float MinLimit { get; set; }
	public float MaxLimit { get; set; }
	public float InitialScore { get; set; }
	public List<T> Scores { get; set; }
}

public class ScoreResultDTO
{
	public string UserId { get; set; }
	public string UserName { get; set; }
	public float Score { get; set; }
	public int Position { get; set; }
}

public class ScoreDTO
{
	public string BoardName { get; set; }
	public float Score { get; set; }
}

public class SetScoreRequestDTO : ScoreDTO
{
	public string User { get; set; }
}

public class ScoresRequestDTO
{
	public string BoardName { get; set; }
	public string Search { get; set; }
	public int Pos { get; set; }
	public int Count { get; set; }
}

public class ScorePaginationResultHelperDTO<TR>
{
	/// <summary>
	/// TotalCount counts every matching row, while Items holds only the requested page.
	/// </summary>
	public int TotalCount { get; set; }
	public TR[] Items { get; set; }
}

public class DeleteScoresRequestDTO
{
	public string[] Users { get; set; }
	public string BoardName { get; set; }
}

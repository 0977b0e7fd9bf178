namespace TalvoVia.Shared.Data;

public class GenDataDTO
{
	public string DataType { get; set; }
	public string Key { get; set; }
	public string Data { get; set; }
}

/// <summary>
/// Game data stored once per user and key.
/// </summary>
public class GameDataBase
{
	public int Id { get; set; }
	public string UserId { get; set; }
	public string Key { get; set; }
}

public class GlobalData : GameDataBase
{
	public string Value { get; set; }
}

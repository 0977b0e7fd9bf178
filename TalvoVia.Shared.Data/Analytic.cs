namespace TalvoVia.Shared.Data;

/// <summary>
/// A key/value filter of an event; also the stored child row of AnalyticItem.Filters.
/// </summary>
public class AnalyticFilter
{
	public int Id { get; set; }
	public string Key { get; set; }
	public string Value { get; set; }
}

public class AnalyticDTO
{
	public string Key { get; set; }
	public AnalyticFilter[] Filters { get; set; }
}

/// <summary>
/// A stored event: the first two filters in fixed columns, further ones in Filters.
/// </summary>
public class AnalyticItem
{
	public int Id { get; set; }
	public DateTime Time { get; set; }
	public string Key { get; set; }
	public string FilterKey1 { get; set; }
	public string FilterValue1 { get; set; }
	public string FilterKey2 { get; set; }
	public string FilterValue2 { get; set; }
	public List<AnalyticFilter> Filters { get; set; }
}

public class AnalyticQueryDTO
{
	public AnalyticDTO[] Streams { get; set; }
	public DateTime TimeFrom { get; set; }
	public DateTime TimeTo { get; set; }
	/// <summary>Bucket length in minutes.</summary>
	public int TimeStep { get; set; }
}

public class AnalyticInfoDTO
{
	public string Key { get; set; }
	public AnalyticFilterInfoDTO[] Filters { get; set; }
}

public class AnalyticFilterInfoDTO
{
	public string Key { get; set; }
	public string[] Values { get; set; }
}

/*
 * A server version number in major and minor parts.
 */
namespace TalvoVia.Shared.Data;

public class SrvVersion
{
	public int Major { get; set; }
	public int Minor { get; set; }
}

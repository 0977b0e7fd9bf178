namespace Framework.Utils;

using System.IO.Compression;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

/// <summary>
/// "Comp" data: JSON (type names where the declared type is not the stored one), gzip, Base64.
/// </summary>
public static class DataStream
{
	internal static readonly AsyncLocal<ISerializationBinder?> Binder = new();

	static JsonSerializerSettings Settings => new() { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = Binder.Value };

	public static T? ReadComp<T>(string? sData)
	{
		if (string.IsNullOrEmpty(sData)) return default;
		using var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(sData)), CompressionMode.Decompress);
		using var reader = new StreamReader(zip);
		return JsonConvert.DeserializeObject<T>(reader.ReadToEnd(), Settings);
	}

	public static string? WriteComp<T>(T? data)
	{
		if (data == null) return null;
		var mem = new MemoryStream();
		using (var writer = new StreamWriter(new GZipStream(mem, CompressionLevel.Optimal)))
			writer.Write(JsonConvert.SerializeObject(data, typeof(T), Settings));
		return Convert.ToBase64String(mem.ToArray());
	}
}

/// <summary>
/// Binds a type name to the type of that full name in ForceAssemblies, whatever assembly the
/// payload names; other names bind as usual.
/// </summary>
public class AutoMapperJsonBinder : DefaultSerializationBinder
{
	public List<string> ForceAssemblies { get; } = new();

	public override Type BindToType(string? assemblyName, string typeName) =>
		ForceAssemblies.Select(obj => Assembly.Load(obj).GetType(typeName)).FirstOrDefault(obj => obj != null)
		?? base.BindToType(assemblyName, typeName);
}

/// <summary>
/// DataStream uses the binder within the using scope; Dispose restores the one before.
/// </summary>
public sealed class CustomJsonBinderSetter : IDisposable
{
	readonly ISerializationBinder? m_previous = DataStream.Binder.Value;

	public CustomJsonBinderSetter(ISerializationBinder binder) => DataStream.Binder.Value = binder;

	public void Dispose() => DataStream.Binder.Value = m_previous;
}

public static class AssyCollector
{
	static readonly string[] m_systemPrefixes = ["System", "Microsoft", "netstandard", "mscorlib"];

	/// <summary>
	/// The names of the assembly and of the assemblies it references that pass the filter.
	/// </summary>
	public static IEnumerable<string> Get(Assembly? assy, Func<string, bool> filter) =>
		assy == null ? [] : assy.GetReferencedAssemblies().Prepend(assy.GetName()).Select(obj => obj.Name!).Where(filter);

	public static bool IsSystemAssy(string sName) => m_systemPrefixes.Any(sName.StartsWith);
}

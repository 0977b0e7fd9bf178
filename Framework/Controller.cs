namespace Framework.Core.Controller;

using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;

/// <summary>
/// Marks a controller that is served only once registered; a name becomes its controller name and route prefix.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DynamicControllerAttribute(string? name = null) : Attribute, IControllerModelConvention
{
	public void Apply(ControllerModel controller)
	{
		if (name == null) return;
		controller.ControllerName = name;
		foreach (var selector in controller.Selectors.Where(obj => obj.AttributeRouteModel == null))
			selector.AttributeRouteModel = new AttributeRouteModel { Template = name };
	}
}

/// <summary>
/// Process-wide list of the controllers to serve; the server adds it to MVC's feature providers.
/// </summary>
public class DynamicControllerProvider : IApplicationFeatureProvider<ControllerFeature>
{
	static readonly HashSet<Type> m_registered = new();

	public static void Register<T>() where T : ControllerBase
	{
		lock (m_registered) m_registered.Add(typeof(T));
	}

	public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
	{
		lock (m_registered)
		{
			foreach (var type in feature.Controllers.Where(obj => obj.IsDefined(typeof(DynamicControllerAttribute)) && !m_registered.Contains(obj)).ToList())
				feature.Controllers.Remove(type);
			foreach (var type in m_registered.Where(obj => !feature.Controllers.Contains(obj)))
				feature.Controllers.Add(type.GetTypeInfo());
		}
	}
}

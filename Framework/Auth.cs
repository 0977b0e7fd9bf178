namespace Framework.Core.Auth;

using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

/// <summary>
/// Only an authenticated caller in the role passes.
/// </summary>
public class AuthorizeByRoleAttribute : AuthorizeAttribute
{
	public AuthorizeByRoleAttribute(string role) => Roles = role;
}

/// <summary>
/// Roles granted at startup per "controller/method" key, in lower case.
/// </summary>
public static class DynamicAuthorizeProvider
{
	static readonly ConcurrentDictionary<string, string[]> m_grants = new();

	public static void RegisterByRole(string sKey, params string[] roles) =>
		m_grants.AddOrUpdate(sKey, roles, (_, old) => old.Union(roles).ToArray());

	public static string[] GetRoles(string sKey) => m_grants.GetValueOrDefault(sKey, []);
}

/// <summary>
/// An authenticated caller passes when it holds one of the attribute's own roles or of the roles
/// registered for the action's key; 401 without a user, 403 without a role.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class DynamicAuthorizeAttribute(params string[] roles) : Attribute, IAuthorizationFilter
{
	public void OnAuthorization(AuthorizationFilterContext context)
	{
		var user = context.HttpContext.User;
		if (user.Identity?.IsAuthenticated != true)
		{
			context.Result = new ChallengeResult();
			return;
		}
		var action = (ControllerActionDescriptor)context.ActionDescriptor;
		var granted = DynamicAuthorizeProvider.GetRoles($"{action.ControllerName}/{action.MethodInfo.Name}".ToLower());
		if (!roles.Concat(granted).Any(user.IsInRole))
			context.Result = new ForbidResult();
	}
}

/*
 * Registers roles under a lowercase "controller/method" key; for example, AnalyticController and
 * Query become "analytic/query".
 */
namespace TalvoVia.Core.Auth;

using Framework.Core.Auth;

internal static class AuthUtil
{
	public static void RegisterAPIAuth(string sController, string sMethod, params string[] roles)
	{
		sController = sController.Replace("Controller", "");
		sController = sController.ToLower();
		DynamicAuthorizeProvider.RegisterByRole($"{sController}/{sMethod.ToLower()}", roles);
	}
}

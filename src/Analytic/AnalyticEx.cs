/*
 * Wires analytics into the host by registering the item table, a scoped repository and the
 * controller. RegisterAnalyticAuth is a separate call that supplies roles for the dynamically
 * authorized endpoints.
 */
namespace TalvoVia.Core.Analytic;

using Framework.Core.Controller;
using Framework.Core.DB;
using TalvoVia.Core.Auth;
using TalvoVia.Shared.Data;
using Microsoft.Extensions.DependencyInjection;

public static class AnalyticEx
{
    public static void AddAnalytic(this IServiceCollection services, string? sTableName = null)
    {
        DynamicDbTableProvider.Register<AnalyticItem>(sTableName);
        services.AddScoped<IAnalyticRepository, AnalyticRepository>();
        DynamicControllerProvider.Register<AnalyticController>();
    }

    /// <summary>
    /// Record is left out here because it carries its own fixed role attribute.
    /// </summary>
    public static void RegisterAnalyticAuth(this IServiceCollection services, params string[] roles)
    {
        AuthUtil.RegisterAPIAuth(nameof(AnalyticController), nameof(AnalyticController.Query), roles);
        AuthUtil.RegisterAPIAuth(nameof(AnalyticController), nameof(AnalyticController.Categorize), roles);
        AuthUtil.RegisterAPIAuth(nameof(AnalyticController), nameof(AnalyticController.Info), roles);
    }
}

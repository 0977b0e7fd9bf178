/*
 * Adds the server version endpoint by registering a single repository instance and adding its
 * controller.
 */
using Framework.Core.Controller;
using Microsoft.Extensions.DependencyInjection;

namespace TalvoVia.Core.Version
{
    public static class SrvVersionEx
    {
        public static void AddSrvVersion(this IServiceCollection services)
        {
            services.AddSingleton<ISrvVersionRepository, SrvVersionRepository>();
            DynamicControllerProvider.Register<SrvVersionController>();
        }
    }
}

/*
 * Builds the server version once from the SrvVersion configuration value and returns that cached
 * object on every call.
 */
using Microsoft.Extensions.Configuration;
using TalvoVia.Shared.Data;

namespace TalvoVia.Core.Version
{
    public class SrvVersionRepository: ISrvVersionRepository
    {
        const string SrvVersionKey = "SrvVersion";

        private Shared.Data.SrvVersion m_version;

        public SrvVersionRepository(IConfiguration config)
        {
            // For example, "2.5" gives Major 2 and Minor 5, and "3" leaves Minor at its default.
            // Any parts after the second are ignored.
            string[] vs = config[SrvVersionKey].Split('.');
            m_version = new();
            m_version.Major = int.Parse(vs[0]);
            if (vs.Length>1)
                m_version.Minor= int.Parse(vs[1]);
        }

        public Shared.Data.SrvVersion GetVersion() => m_version;
    }
}

/*
 * Contract with a single method that returns an SrvVersion value.
 */
using TalvoVia.Shared.Data;

namespace TalvoVia.Core.Version
{
    public interface ISrvVersionRepository
    {
        SrvVersion GetVersion();
    }
}

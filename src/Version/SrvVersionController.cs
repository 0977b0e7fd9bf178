/*
 * Returns the server version over GET at the controller's route, for callers holding the
 * TalvoViaUser role.
 */
using Microsoft.AspNetCore.Mvc;
using Framework.Core.Controller;
using Framework.Core.Auth;

namespace TalvoVia.Core.Version
{
    [ApiController]
    [Route("[controller]")]
    [DynamicController]
    public class SrvVersionController : ControllerBase
    {
        private readonly ISrvVersionRepository m_repo;

        public SrvVersionController(ISrvVersionRepository repo)
        {
            m_repo= repo;
        }

        [HttpGet]
        [AuthorizeByRole("TalvoViaUser")]
        public ActionResult<Shared.Data.SrvVersion> GetVersion()
        {
            // The repository builds the version once at startup, so every call returns the same
            // object.
            return m_repo.GetVersion();
        }
    }
}

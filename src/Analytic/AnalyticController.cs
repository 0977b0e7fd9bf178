/*
 * Exposes analytics over HTTP: one endpoint records an item, and the others run a query, a
 * categorization and an info lookup, each passing straight to the injected repository. Any
 * exception thrown while handling a request becomes a 400 response whose body is the exception
 * message. Record requires a fixed role. The other three endpoints use dynamic authorization, and
 * their roles come from RegisterAnalyticAuth.
 */
namespace TalvoVia.Core.Analytic;

using Framework.Core.Auth;
using Framework.Core.Controller;
using Microsoft.AspNetCore.Mvc;
using TalvoVia.Shared.Data;

[ApiController]
[Route("[controller]")]
[DynamicController]
public class AnalyticController : ControllerBase
{
	private readonly IAnalyticRepository m_analyticRepo;

	public AnalyticController(IAnalyticRepository analyticRepo)
	{
		m_analyticRepo = analyticRepo;
	}

	[HttpPost]
	[AuthorizeByRole("TalvoViaUser")]
	public async Task<ActionResult> Record(AnalyticDTO data)
	{
		try
		{
			await m_analyticRepo.Record(data);
			return Ok();
		}
		catch (Exception e)
		{
			return BadRequest(e.Message);
		}
	}

	[HttpPost("query")]
	[DynamicAuthorize()]
	public async Task<ActionResult<double[][]>> Query(AnalyticQueryDTO query)
	{
		try
		{
			// The returned array is implicitly wrapped as a 200 ActionResult.
			return await m_analyticRepo.Query(query);
		}
		catch (Exception e)
		{
			return BadRequest(e.Message);
		}
	}

	[HttpPost("categorize")]
	[DynamicAuthorize()]
	public async Task<ActionResult<double[]>> Categorize(AnalyticQueryDTO query)
	{
		try
		{
			return await m_analyticRepo.Categorize(query);
		}
		catch (Exception e)
		{
			return BadRequest(e.Message);
		}
	}

	[HttpGet("info")]
	[DynamicAuthorize()]
	public async Task<ActionResult<AnalyticInfoDTO[]>> Info()
	{
		try
		{
			return await m_analyticRepo.GetInfo();
		}
		catch (Exception e)
		{
			return BadRequest(e.Message);
		}
	}
}

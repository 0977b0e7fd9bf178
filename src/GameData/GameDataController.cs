/*
 * Serves per-user game data by finding the repository registered for the request's data type name.
 * It then reads or writes the record addressed by the caller's name-identifier claim plus the
 * supplied key. Listing keys instead resolves IGameDataBaseRepository from DI, and AddGameData
 * registers that only for GlobalData-derived types.
 */
namespace TalvoVia.Core.GameData;

using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TalvoVia.Shared.Data;
using Framework.Core.DB;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Framework.Utils;
using Framework.Core.Controller;
using Framework.Core.Auth;
using System.Security.Claims;

[ApiController]
[Route("[controller]")]
[DynamicController]
public class GameDataController : ControllerBase
{
	private readonly IServiceProvider m_services;

	public GameDataController(IServiceProvider services)
	{
		m_services = services;
	}

	[HttpPost("set")]
	[AuthorizeByRole("TalvoViaUser")]
	public async Task<ActionResult<bool>> SetDataAsync(GenDataDTO data)
	{
		var repo = GameDataRepoProvider.GetRepo(data.DataType, m_services);
		// An unknown data type yields a 200 response with false, whereas the get endpoint answers
		// 400.
		if (repo == null) return false;

		// If the claim is missing, the repository throws "Invalid user!". No handler here catches
		// that exception.
		var sUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
		return await repo.SetDataAsync(sUserId, data.Key, data.Data);
	}

	[HttpPost("get")]
	[AuthorizeByRole("TalvoViaUser")]
	public async Task<ActionResult<string>> GetDataAsync(GenDataDTO data)
	{
		var repo = GameDataRepoProvider.GetRepo(data.DataType, m_services);
		if (repo == null) return BadRequest();

		var sUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
		return await repo.GetDataAsync(sUserId, data.Key);
	}

	[HttpPost]
	[AuthorizeByRole("TalvoViaUser")]
	public async Task<ActionResult<List<string>>> GetDataKeysAsync()
	{
		var repo = m_services.GetService<IGameDataBaseRepository>();
		if (repo == null) return null;

		var sUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
		return await repo.GetDataKeysAsync(sUserId);
	}
}

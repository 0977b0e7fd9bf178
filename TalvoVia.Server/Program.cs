// The server: sets up MVC with the dynamic controllers, JWT sign-in, the SQLite database and the
// TalvoVia.Core jobs.
using System.Text;
using Framework.Core.Controller;
using Framework.Core.DB;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using TalvoVia.Core.Analytic;
using TalvoVia.Core.GameData;
using TalvoVia.Core.Scores;
using TalvoVia.Core.Version;
using TalvoVia.Shared.Data;

var builder = WebApplication.CreateBuilder(args);
var conf = builder.Configuration;

// The provider is added to MVC's feature providers so that a class marked DynamicController is
// served only after its Register call; marked classes nobody registered are dropped from the
// controller list.
builder.Services.AddControllers()
	.ConfigureApplicationPartManager(obj => obj.FeatureProviders.Add(new DynamicControllerProvider()));
// Tokens are checked only for their signature with the symmetric key from Jwt:Key, not for issuer
// or audience; a missing key makes GetBytes throw at startup.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(obj =>
	obj.TokenValidationParameters = new TokenValidationParameters
	{
		ValidateIssuer = false,
		ValidateAudience = false,
		IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(conf["Jwt:Key"]!)),
	});
// A context factory, not a scoped context: DbRepository makes a fresh context on each GetCtx call,
// and as a singleton it shares one schema-creation task across requests.
builder.Services.AddDbContextFactory<DynamicDbContext>(obj => obj.UseSqlite(conf.GetConnectionString("Default")));
builder.Services.AddSingleton<IDbRepository<DynamicDbContext>, DbRepository<DynamicDbContext>>();

builder.Services.AddSrvVersion();
builder.Services.AddAnalytic();
builder.Services.RegisterAnalyticAuth("TalvoViaAdmin");
builder.Services.AddGameData<GlobalData>();
builder.Services.AddLeaderboard<ScoreBase, ScoreResultDTO>(conf);
builder.Services.RegisterLeaderboardAuth<ScoreResultDTO>("TalvoViaAdmin");

var app = builder.Build();
// Authentication comes first so HttpContext.User is set when the authorization filters read it.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

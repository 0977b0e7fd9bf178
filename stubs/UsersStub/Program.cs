// Stand-in for the game's users service, another server: it signs players in (a JWT signed with
// the server's key, carrying the id and roles) and knows their names. Users come from
// appsettings.json; who was accessed is kept in memory and logged.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var app = WebApplication.CreateBuilder(args).Build();
var users = app.Configuration.GetSection("Users").Get<User[]>()!;
var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(app.Configuration["Jwt:Key"]!));
var accessed = new ConcurrentDictionary<string, DateTime>();

app.MapGet("/signin/{name}", (string name) =>
{
	var user = users.FirstOrDefault(obj => obj.Name == name);
	if (user == null) return Results.Unauthorized();
	var identity = new ClaimsIdentity(user.Roles.Select(obj => new Claim(ClaimTypes.Role, obj))
		.Append(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString())));
	return Results.Text(new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
	{
		Subject = identity,
		Expires = DateTime.UtcNow.AddDays(1),
		SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
	}));
});
app.MapPost("/getbyids", (int[] ids) => ids.Select(id => users.FirstOrDefault(obj => obj.Id == id)?.Name));
app.MapPost("/accessed", ([FromBody] string id, ILogger<User> log) =>
{
	accessed[id] = DateTime.UtcNow;
	log.LogInformation("User {Id} accessed", id);
	return Results.Ok(id);
});
app.Run();

record User(int Id, string Name, string[] Roles);

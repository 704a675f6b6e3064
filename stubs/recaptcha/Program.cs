// Stand-in for the captcha verify service (siteverify) that api/auth/requestqrtoken calls, for
// machines without internet. It is not the real service: it checks no secret, and answers
// {"success": true} for a response token that is not empty and has not been verified before
// (a token counts once), else {"success": false}.
using System.Collections.Concurrent;

var app = WebApplication.CreateBuilder(args).Build();
var verified = new ConcurrentDictionary<string, bool>();

app.MapPost("/siteverify", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string response = form["response"].ToString();
    return Results.Json(new { success = response != "" && verified.TryAdd(response, true) });
});

app.Run();

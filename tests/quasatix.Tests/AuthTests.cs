/*
 * Exercises the QR sign-in flow and the bearer-token gate over HTTP, checking both the JSON
 * answers and the rows they leave in the database. A test starts a request with RequestQr, reads
 * its six-digit approval code straight from the qrauth table, approves or rejects it by that code,
 * and polls getqrstatus for the auth token; SignIn bundles those steps. The tests of this class
 * share one ApiFactory, so rows from earlier tests remain, and each test finds its own rows by QR
 * token, a fresh user or an approval code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using quasatix.Models;
using Xunit;
using static quasatix.Tests.ApiFactory;

namespace quasatix.Tests;

public class AuthTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Builds the form-encoded body scanqr reads; the coordinates are sent as strings, and the scan
    /// test expects them stored exactly as sent.
    /// </summary>
    static FormUrlEncodedContent ScanForm(string token) => new(new Dictionary<string, string>
    {
        ["Token"] = token, ["latitude"] = "-2.97", ["longitude"] = "104.75"
    });

    [Fact]
    public async Task RequestQrToken_answers_by_role_and_hands_back_a_pending_request()
    {
        var user = api.NewUser();
        var admin = await Json(await api.RequestQrToken(user));
        var qr = admin.GetProperty("qrToken").GetString()!;
        // The authToken handed back to an admin is the one stored on the qrauth row of its QR
        // token.
        Assert.Equal(admin.GetProperty("authToken").GetString(), api.Db(db => db.QrAuths.Single(q => q.QrToken == qr).AuthToken));
        // Approval codes are six-digit numbers, 100000 to 999999 inclusive.
        Assert.InRange(api.ApprovalCode(qr), 100000, 999999);

        // A second request from the same user while the first is still pending answers the same QR
        // token and leaves authToken out.
        var again = await Json(await api.RequestQrToken(user));
        Assert.Equal(qr, again.GetProperty("qrToken").GetString());
        Assert.False(again.TryGetProperty("authToken", out _));

        // Operators get a differently shaped answer, with role, lower-case qrtoken and auth, which
        // is why RequestQr matches the field name without regard to case.
        var op = await Json(await api.RequestQrToken(api.NewUser("operator")));
        Assert.Equal("operator", op.GetProperty("role").GetString());
        Assert.True(op.TryGetProperty("qrtoken", out _));
        Assert.True(op.TryGetProperty("auth", out _));
    }

    /// <summary>
    /// One row per refusal: an empty retoken, a captcha answer of "fail" that CaptchaHandler turns
    /// into success false, an unknown user and a wrong password; both credential failures expect
    /// the same message.
    /// </summary>
    [Theory]
    [InlineData("", true, Password, "Please solve the Captcha!")]
    [InlineData("fail", true, Password, "Captcha verification failed!")]
    [InlineData("ok", false, Password, "Username atau password salah!")]
    [InlineData("ok", true, "wrong", "Username atau password salah!")]
    public async Task RequestQrToken_refuses_with_401(string retoken, bool known, string password, string error)
    {
        // No user is ever created as nobody@test, since NewUser makes GUID addresses.
        var response = await api.RequestQrToken(known ? api.NewUser() : "nobody@test", password, retoken);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal(error, (await Json(response)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task ScanQr_marks_the_request_and_queues_the_code_for_every_supervisor()
    {
        var qr = await api.RequestQr(api.NewUser("operator"));
        var client = api.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/auth/scanqr", ScanForm(qr))).StatusCode);

        var row = api.Db(db => db.QrAuths.Single(q => q.QrToken == qr));
        Assert.Equal((1, "-2.97", "104.75"), (row.IsScanned, row.Latitude, row.Longitude));
        // The approval code is queued as ActionCode once per supervisor number; ApiFactory seeds
        // exactly 6281 and 6282, and Order() makes the check independent of insert order.
        var queued = api.Db(db => db.WaQueues.Where(w => w.ActionCode == row.ApprovalCode.ToString()).Select(w => w.Target).ToList());
        Assert.Equal(new[] { "6281", "6282" }, queued.Order());

        // A token with no qrauth row answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("api/auth/scanqr", ScanForm("unknown"))).StatusCode);
    }

    [Fact]
    public async Task Approve_and_reject_act_on_the_code_once()
    {
        // approve and reject are called with no bearer token.
        var client = api.CreateClient();
        var approved = await api.RequestQr(api.NewUser("operator"));
        var code = api.ApprovalCode(approved);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/auth/approve", new { appcode = code })).StatusCode);
        var row = api.Db(db => db.QrAuths.Single(q => q.QrToken == approved));
        // Approval sets both Approved and IsActive to 1.
        Assert.Equal((1, 1), (row.Approved, row.IsActive));
        // The same code a second time answers 400, so a code acts only once.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/auth/approve", new { appcode = code })).StatusCode);

        var rejected = await api.RequestQr();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/auth/reject", new { appcode = api.ApprovalCode(rejected) })).StatusCode);
        Assert.Equal(1, api.Db(db => db.QrAuths.Single(q => q.QrToken == rejected).IsRejected));

        // Code 1 lies below the six-digit range, so no request carries it, and both routes answer
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/auth/approve", new { appcode = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/auth/reject", new { appcode = 1 })).StatusCode);
    }

    [Fact]
    public async Task GetQrStatus_gives_the_auth_token_only_once_approved()
    {
        var client = api.CreateClient();
        var qr = await api.RequestQr();
        // Before approval the status has authorized false and an empty authToken rather than no
        // field.
        var pending = await Json(await client.PostAsJsonAsync("api/auth/getqrstatus", new { token = qr }));
        Assert.False(pending.GetProperty("authorized").GetBoolean());
        Assert.Equal("", pending.GetProperty("authToken").GetString());

        await client.PostAsJsonAsync("api/auth/approve", new { appcode = api.ApprovalCode(qr) });
        var approved = await Json(await client.PostAsJsonAsync("api/auth/getqrstatus", new { token = qr }));
        Assert.True(approved.GetProperty("authorized").GetBoolean());
        Assert.Equal(api.Db(db => db.QrAuths.Single(q => q.QrToken == qr).AuthToken), approved.GetProperty("authToken").GetString());

        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("api/auth/getqrstatus", new { token = "unknown" })).StatusCode);
    }

    [Fact]
    public async Task CancelQr_removes_the_request()
    {
        var client = api.CreateClient();
        var qr = await api.RequestQr();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/auth/cancelqr", new { token = qr })).StatusCode);
        // The row is deleted rather than flagged, so a second cancel finds nothing and answers
        // 400.
        Assert.False(api.Db(db => db.QrAuths.Any(q => q.QrToken == qr)));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/auth/cancelqr", new { token = qr })).StatusCode);
    }

    [Fact]
    public async Task ReqAuthLog_lists_approved_sessions_only()
    {
        // One approved session and one still pending, to show the log keeps only approved ones.
        var (_, _, signedQr) = await api.SignIn();
        var pendingQr = await api.RequestQr();

        var codes = (await Json(await api.CreateClient().GetAsync("api/auth/reqauthlog"))).GetProperty("data")
            .EnumerateArray().Select(e => e.GetProperty("approvalCode").GetInt32()).ToList();
        Assert.Contains(api.ApprovalCode(signedQr), codes);
        Assert.DoesNotContain(api.ApprovalCode(pendingQr), codes);
    }

    [Fact]
    public async Task Logout_ends_the_session()
    {
        var (client, token, _) = await api.SignIn();
        // A body without authToken answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/auth/logout", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/auth/logout", new { authToken = token })).StatusCode);
        // After logout the same bearer token is refused by the token gate with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/battery/getbatterylevel", new { idspot = 1 })).StatusCode);
    }

    [Fact]
    public async Task Login_answers_a_jwt_id_and_role()
    {
        // login is called by a signed-in client; the operator being logged in is a separate new
        // user.
        var client = await api.Client();
        var email = api.NewUser("operator");
        var user = (await Json(await client.PostAsJsonAsync("api/auth/login", new { username = email, password = Password }))).GetProperty("user");
        // The token is read without validation, only to inspect its role claim.
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(user.GetProperty("token").GetString());
        Assert.Equal("operator", jwt.Claims.Single(c => c.Type == ClaimTypes.Role).Value);
        Assert.Equal("operator", user.GetProperty("role").GetString());
        Assert.Equal(api.Db(db => db.Users.Single(u => u.Email == email).Id), user.GetProperty("id").GetInt32());

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/auth/login", new { username = email, password = "wrong" })).StatusCode);
        // A missing password answers 400, a wrong one 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/auth/login", new { username = email })).StatusCode);
    }

    [Fact]
    public async Task Messaging_queue_is_read_marked_and_cleared()
    {
        var client = api.CreateClient();
        // Scanning an operator request fills the queue so it is not empty; these calls carry no
        // bearer token.
        await client.PostAsync("api/auth/scanqr", ScanForm(await api.RequestQr(api.NewUser("operator"))));

        var queue = (await Json(await client.GetAsync("api/auth/getwaqueue"))).GetProperty("data").EnumerateArray().ToList();
        Assert.NotEmpty(queue);
        var id = queue[0].GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/auth/setqueueread", new { id })).StatusCode);
        // Marking a queue row read deletes it, so a second mark of the same id answers 400.
        Assert.False(api.Db(db => db.WaQueues.Any(w => w.Id == id)));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/auth/setqueueread", new { id })).StatusCode);

        (await client.GetAsync("api/auth/clearmessages")).EnsureSuccessStatusCode();
        // clearmessages empties the whole waqueue table, not just this test's rows.
        Assert.Equal(0, api.Db(db => db.WaQueues.Count()));
        Assert.Equal("Connected!", (await Json(await client.GetAsync("api/auth/mobileconnect"))).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Token_gate_refuses_missing_unknown_and_unapproved_tokens_and_stamps_good_ones()
    {
        var client = api.CreateClient();
        // Posts to a gated route with the given bearer token, or with no Authorization header when
        // it is null.
        async Task<HttpStatusCode> Call(string? token)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "api/battery/getbatterylevel") { Content = JsonContent.Create(new { idspot = 1 }) };
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return (await client.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.Unauthorized, await Call(null));
        Assert.Equal(HttpStatusCode.Unauthorized, await Call("unknown"));
        var pending = await api.RequestQr();
        // A pending request's auth token exists in qrauth but is not approved, and it is refused
        // too.
        Assert.Equal(HttpStatusCode.Unauthorized, await Call(api.Db(db => db.QrAuths.Single(q => q.QrToken == pending).AuthToken)));

        var (_, token, qr) = await api.SignIn();
        // Either success code passes; the gate's result is under test, not the battery data.
        Assert.True(await Call(token) is HttpStatusCode.OK or HttpStatusCode.NoContent);
        // A request that passes the gate stamps LastActivity on its qrauth row.
        Assert.NotNull(api.Db(db => db.QrAuths.Single(q => q.QrToken == qr).LastActivity));
    }

    [Fact]
    public async Task Token_gate_removes_a_rejected_session()
    {
        var (client, _, qr) = await api.SignIn();
        // Rejecting the approval code of a live session makes the next gated call answer 401 and
        // delete the row.
        await client.PostAsJsonAsync("api/auth/reject", new { appcode = api.ApprovalCode(qr) });
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/battery/getbatterylevel", new { idspot = 1 })).StatusCode);
        Assert.False(api.Db(db => db.QrAuths.Any(q => q.QrToken == qr)));
    }

    [Fact]
    public async Task Token_gate_lets_a_failure_behind_it_through_as_a_500()
    {
        // A date of "bad" fails behind the gate, and the gate passes the failure on as 500 rather
        // than 401.
        var response = await (await api.Client()).PostAsJsonAsync("api/data/getspotdata", new { id = "1", date = "bad" });
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }

    [Fact]
    public async Task Authorize_routes_also_check_the_jwt_itself()
    {
        api.Db(db =>
        {
            // A hand-made approved row whose auth token is not a JWT.
            db.QrAuths.Add(new QrAuth { QrToken = "q-nojwt", Date = "", Username = "nojwt@test", Approved = 1, AuthToken = "not-a-jwt" });
            return db.SaveChanges();
        });
        var client = api.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "not-a-jwt");

        // The battery route accepts the token from the approved row, while the ai route also
        // validates it as a JWT and refuses it.
        Assert.True((await client.PostAsJsonAsync("api/battery/getbatterylevel", new { idspot = 1 })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/ai/devicecheck", new { id = "1" })).StatusCode);
    }
}

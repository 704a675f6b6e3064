using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using quasatix.Data;
using quasatix.Helpers;
using quasatix.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quasatix.Tests;

/// <summary>
/// The real program against MariaDB's quasatix_test (never quasatix), its tables emptied for each
/// test class. The captcha answer comes from <see cref="CaptchaHandler"/>.
/// </summary>
public class ApiFactory : WebApplicationFactory<AppDbContext>
{
    public const string Password = "rahasia-uji";
    const string TestConnection = "server=127.0.0.1;port=3306;database=quasatix_test;user=quasatix;password=quasatix-local";

    public ApiFactory()
    {
        Db(db =>
        {
            db.Database.ExecuteSqlRaw("DELETE FROM users; DELETE FROM pressure; DELETE FROM battery; DELETE FROM qrauth; " +
                "DELETE FROM waqueue; DELETE FROM waspvnumber; DELETE FROM flowdatas; DELETE FROM signals;");
            db.WaSpvNumbers.AddRange(new WaSpvNumber { Number = "6281" }, new WaSpvNumber { Number = "6282" });
            return db.SaveChanges();
        });
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:DefaultConnection", Encryption.Encrypt(TestConnection));
        builder.ConfigureServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
            options.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = new CaptchaHandler())));
    }

    public T Db<T>(Func<AppDbContext, T> use)
    {
        using var scope = Services.CreateScope();
        return use(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    static readonly string PasswordHash = BCrypt.Net.BCrypt.HashPassword(Password);

    /// <summary>
    /// A user of its own for each test: two sign-in requests of one user within the same second
    /// carry the same JWT, and the program tells sessions apart by it.
    /// </summary>
    public string NewUser(string role = "admin") => Db(db =>
    {
        var user = new User { Email = $"{Guid.NewGuid():N}@test", Password = PasswordHash, Role = role };
        db.Users.Add(user);
        db.SaveChanges();
        return user.Email;
    });

    public static DateTime At(string time) => DateTime.Parse(time, CultureInfo.InvariantCulture);

    public static DateTime JakartaNow =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta"));

    public void AddPressures(string spot, params (string time, double psi)[] rows) => Db(db =>
    {
        foreach (var (time, psi) in rows)
            db.Pressures.Add(new Pressure { IdSpot = spot, PsiValue = psi, Timestamp = At(time) });
        return db.SaveChanges();
    });

    public static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    public Task<HttpResponseMessage> RequestQrToken(string user, string password = Password, string retoken = "ok") =>
        CreateClient().PostAsJsonAsync("api/auth/requestqrtoken", new { username = user, password, retoken });

    /// <summary>The QR token of a new sign-in request (the field is named qrToken or qrtoken by role).</summary>
    public async Task<string> RequestQr(string? user = null) =>
        (await Json(await RequestQrToken(user ?? NewUser()))).EnumerateObject()
            .First(p => p.Name.Equals("qrtoken", StringComparison.OrdinalIgnoreCase)).Value.GetString()!;

    public int ApprovalCode(string qrToken) => Db(db => db.QrAuths.Single(q => q.QrToken == qrToken).ApprovalCode);

    /// <summary>Signs in as the program's users do: request, approve by code, poll for the auth token.</summary>
    public async Task<(HttpClient client, string authToken, string qrToken)> SignIn(string? user = null)
    {
        var qr = await RequestQr(user);
        var client = CreateClient();
        (await client.PostAsJsonAsync("api/auth/approve", new { appcode = ApprovalCode(qr) })).EnsureSuccessStatusCode();
        var status = await Json(await client.PostAsJsonAsync("api/auth/getqrstatus", new { token = qr }));
        var token = status.GetProperty("authToken").GetString()!;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (client, token, qr);
    }

    public async Task<HttpClient> Client() => (await SignIn()).client;
}

/// <summary>Answers the program's captcha check: a success unless the answer is "fail".</summary>
public class CaptchaHandler : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var form = await request.Content!.ReadAsStringAsync(cancellationToken);
        return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new { success = !form.Contains("response=fail") })
        };
    }
}

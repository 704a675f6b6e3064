/*
 * Lets a request through only if it carries a bearer token found in the QrAuth table, except for a
 * fixed set of paths that pass straight through. For every other path it opens its own DI scope to
 * get a scoped AppDbContext, because convention middleware is built once and cannot take a scoped
 * service in its constructor. The token must exist, must not be rejected and must be approved.
 * Only then is LastActivity stamped with Jakarta local time and the request passed on. Exceptions
 * are printed and rethrown.
 */
using quasatix.Data;
using Microsoft.EntityFrameworkCore;

public class AuthMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<AuthMiddleware> _logger;
    private readonly IServiceScopeFactory _scopeFactory;

    public AuthMiddleware(
        RequestDelegate next,
        ILogger<AuthMiddleware> logger,
        IServiceScopeFactory scopeFactory)
    {
        _next = next;
        _logger = logger;
        _scopeFactory = scopeFactory;
    }

    public async Task Invoke(HttpContext context)
    {
        try
        {
            // Resolved on every request; if the host has no zone with this id, the lookup throws,
            // and the catch below prints the error and rethrows it.
            var tz = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");

            var timeLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
            // Takes the whole first X-Forwarded-For value and falls back to the socket address;
            // the result is null when neither exists.
            var ipAddress = context.Request.Headers["X-Forwarded-For"].FirstOrDefault()
                ?? context.Connection.RemoteIpAddress?.ToString();
            // Lowercasing makes the bypass check case-insensitive, so "/API/Log" matches. A null
            // path stays null and matches nothing.
            var path = context.Request.Path.Value?.ToLower();
            _logger.LogInformation("User mengakses: " + path);
            Console.WriteLine("User mengakses: " + path);

            // Matches are exact, so a trailing slash such as "/api/log/" does not bypass and goes
            // through the token checks.
            var bypassRoutes = new HashSet<string>
            {
                "/api/log",
                "/api/auth/getwaqueue",
                "/api/auth/clearmessages",
                "/api/auth/requestqrtoken",
                "/api/auth/getqrstatus",
                "/api/auth/mobileconnect",
                "/api/auth/reject",
                "/api/auth/approve",
                "/api/auth/setqueueread",
                "/api/auth/cancelqr",
                "/api/auth/scanqr",
                "/api/auth/reqauthlog"
            };

            // Bypass route yang ditentukan
            if (bypassRoutes.Contains(path))
            {
                await _next(context);
                return;
            }

            // Buat scope manual untuk akses DbContext
            using var scope = _scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Ambil token dari Authorization header
            var authHeader = context.Request.Headers["Authorization"].ToString();
            // The header must start with "Bearer " exactly (case-sensitive, with one space). A
            // missing header or one using "bearer " is rejected before any query.
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Bearer "))
            {
                _logger.LogWarning("Token tidak ditemukan atau format salah.");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("Unauthorized: Token missing or invalid.");
                return;
            }

            // Example: "Bearer abc123 " yields "abc123". A bare "Bearer " yields an empty token,
            // which still goes through the lookups below.
            var token = authHeader.Substring("Bearer ".Length).Trim();

            // Cek token di database QrAuth
            var isTokenValid = await dbContext.QrAuths
                .AnyAsync(q => q.AuthToken == token);

            // The first of three queries on the same AuthToken. When no row matches, the request
            // stops here with 401.
            if (!isTokenValid)
            {
                Console.WriteLine("Invalid auth token!");
                _logger.LogWarning("Token tidak valid.");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("Unauthorized: Invalid token.");
                return;
            }

            // Cek apakah token ditolak (IsRejected == 1)
            var isRejected = await dbContext.QrAuths
                .AnyAsync(q => q.AuthToken == token && q.IsRejected == 1);

            // A rejected row is removed after the 401 text is written. A later request with the
            // same token then fails the existence check above instead.
            if (isRejected)
            {
                _logger.LogWarning("Token ditolak.");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("Unauthorized: Token rejected.");

                // If several rows share this token, only the first one returned is deleted.
                var removeAuth = await dbContext.QrAuths
                .FirstOrDefaultAsync(q => q.AuthToken == token);
                dbContext.QrAuths.Remove(removeAuth!);
                await dbContext.SaveChangesAsync();

                return;
            }

            // Approval is read from the first row with this token. Any Approved value other than 1
            // gives 401 and leaves the row unchanged.
            var authEntity = await dbContext.QrAuths
            .FirstOrDefaultAsync(q => q.AuthToken == token);

            // Token hanya berlaku jika login QR sudah disetujui (Approved == 1)
            if (authEntity == null || authEntity.Approved != 1)
            {
                _logger.LogWarning("Token belum disetujui.");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("Unauthorized: Token not approved.");
                return;
            }

            // Each authorized request writes Jakarta wall-clock time (UTC+7), not UTC, and saves
            // it before the endpoint runs.
            authEntity.LastActivity = timeLocal;
            dbContext.QrAuths.Update(authEntity);
            await dbContext.SaveChangesAsync();

            // Lanjutkan ke endpoint berikutnya jika semua valid
            await _next(context);
        }
        catch (System.Exception error)
        {
            // Errors from the lookups, the database or later middleware and endpoints reach the
            // console, then propagate with their original stack trace.
            Console.WriteLine(error.Message);
            throw;
        }
    }
}

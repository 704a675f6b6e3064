/*
 * Builds and runs the web host. It decrypts the JWT signing secret and the MySQL connection string
 * from configuration, then registers the database context, CORS, forwarded headers, controllers
 * and JWT bearer authentication. Requests pass CORS, authentication, authorization, forwarded
 * headers, LogMiddleware and AuthMiddleware before they reach controllers. AuthMiddleware and the
 * JWT handler both read the same Authorization header.
 */
using System.Text;
using quasatix.Helpers;
using quasatix.Data;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using MySql.EntityFrameworkCore.Infrastructure;

class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        var jwtSettings = builder.Configuration.GetSection("JwtSettings");
        var secretKeyJwt = jwtSettings["SecretKey"];

        // Dekripsi pakai Encryption.DecryptJwt yang sudah didefinisikan di helper
        var jwtKey = Encryption.DecryptJwt(secretKeyJwt!);
        // The signing key is the UTF-8 bytes of the decrypted secret. If JwtSettings:SecretKey is
        // missing, DecryptJwt gets null and startup throws.
        var secretKeyBytes = Encoding.UTF8.GetBytes(jwtKey);

        // Kestrel listens only on loopback, over plain HTTP, on port 5289.
        builder.WebHost.UseUrls("http://localhost:5289");

        try
        {
            // The options lambda runs whenever a scope resolves the context options (both
            // lifetimes are Scoped). DefaultConnection is therefore decrypted then, and any
            // decryption error appears at that point.
            builder.Services.AddDbContext<AppDbContext>(
                options => options.UseMySQL(Encryption.Decrypt(builder.Configuration.GetConnectionString("DefaultConnection")!)),
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped
            );
        }
        catch (System.Exception error)
        {
            Console.WriteLine("Error Enc: " + error);
        }


        // Named policies apply only to endpoints that name them. IoTPolicy omits AllowCredentials
        // because the CORS service rejects that setting combined with AllowAnyOrigin.
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("FrontendPolicy", policy =>
                policy.WithOrigins(
                        "http://localhost:5173",
                        "https://app.example"
                    )
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials());

            options.AddPolicy("IoTPolicy", policy =>
                policy.AllowAnyOrigin()
                    .AllowAnyHeader()
                    .AllowAnyMethod());
        });

        builder.Services.Configure<ForwardedHeadersOptions>(options =>
        {
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
        });

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddControllers();
        builder.Services.AddHttpClient();
        builder.Services.AddSwaggerGen();

        // The default scheme "Bearer" checks issuer, audience, lifetime and signature against
        // JwtSettings. A token failing this check only leaves the user unauthenticated; endpoints
        // decide whether to reject.
        builder.Services.AddAuthentication("Bearer")
            .AddJwtBearer(options =>
            {
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = jwtSettings["Issuer"],
                    ValidAudience = jwtSettings["Audience"],
                    IssuerSigningKey = new SymmetricSecurityKey(secretKeyBytes)
                };
            }); 
            
        builder.Services.AddAuthorization();

        var app = builder.Build();

        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        // An inline default policy applied to every request. It adds a third localhost origin to
        // the two in FrontendPolicy.
        app.UseCors(policy =>
            policy.WithOrigins(
                "http://localhost:5173", "https://app.example", "http://localhost:2911")
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials());

        app.UseAuthentication();
        app.UseAuthorization();
        // Runs after authentication, so only the middleware placed below sees rewritten client IP
        // and scheme values.
        app.UseForwardedHeaders();

        app.UseMiddleware<LogMiddleware>();
        // AuthMiddleware runs after LogMiddleware, so its 401s follow the console notice, and it
        // can reject requests the JWT handler accepted.
        app.UseMiddleware<AuthMiddleware>();

        // HTTPS redirection comes after AuthMiddleware, so unauthorized plain-HTTP requests get
        // 401 rather than a redirect.
        app.UseHttpsRedirection();
        app.MapControllers();

        app.Run();
    }
}

/*
 * Handles password login and a QR approval flow stored in the QrAuths, Users, WaQueues and
 * WaSpvNumbers tables. requestqrtoken checks reCAPTCHA and the bcrypt password, then saves a JWT
 * alongside a random QR token and a six-digit approval code. scanqr marks that row scanned, stores
 * the location and queues one message per supervisor number. approve or reject then set the row's
 * flags by code. getqrstatus releases the stored JWT only after approval. login issues a JWT
 * without the QR step.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using BCrypt.Net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using quasatix.Data;
using quasatix.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net.Http;

namespace quasatix.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AuthController : ControllerBase
    {

        private readonly AppDbContext _context;
        /// <summary>
        /// Supplies the JwtSettings values and the optional Recaptcha:VerifyUrl override.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly IHttpClientFactory _httpClientFactory;

        public AuthController(AppDbContext context, IConfiguration config, IHttpClientFactory httpClientFactory)
        {
            _context = context;
            _config = config;
            _httpClientFactory = httpClientFactory;
        }

        // Request new login
        [HttpGet("reqauthlog")]
        public IActionResult ReqAuthLog()
        {
            try
            {
                // Lists approved, still-active requests, oldest activity first. The projection
                // leaves out QrToken and AuthToken, so neither token appears in this listing.
                var logs = _context.QrAuths
                    .Where(u => u.Approved == 1 && u.IsActive == 1)
                    .OrderBy(u => u.LastActivity)
                    .Select(u => new
                    {
                        u.ApprovalCode,
                        u.Username,
                        u.Date,
                        u.IsScanned,
                        u.Latitude,
                        u.Longitude,
                        u.IsRejected,
                        u.LastActivity
                    })
                    .ToList();

                return Ok(new { status = "ok", data = logs });
            }
            catch (Exception e)
            {
                return StatusCode(500, new { error = e.Message });
            }
        }

        [HttpGet("clearmessages")]
        public IActionResult ClearMessages()
        {
            // Removes every queued message with one raw SQL statement. It bypasses the change
            // tracker, so no SaveChanges call is needed.
            _context.Database.ExecuteSqlRaw("DELETE FROM waqueue");

            return Ok(new { status = 200, message = "Ok" });


        }

        // Reject
        [HttpPost("reject")]
        public IActionResult Reject([FromBody] ApproveCodeRequest request)
        {
            int code = request.Appcode;

            // Matches any row with this code that is not yet rejected, whether or not it was
            // approved. An approved session can therefore still be rejected.
            var qrAuth = _context.QrAuths.FirstOrDefault(u => u.ApprovalCode == code && u.IsRejected == 0);

            if (qrAuth == null)
            {
                return BadRequest(new { error = "Code not found" });
            }

            // Clearing Approved and IsActive together stops getqrstatus from returning the JWT and
            // drops the row from reqauthlog.
            qrAuth.IsRejected = 1;
            qrAuth.Approved = 0;
            qrAuth.IsScanned = 0;
            qrAuth.IsActive = 0;

            _context.SaveChanges();

            return Ok(new { status = 200, message = "success" });
        }

        // Approve
        [HttpPost("approve")]
        public IActionResult Approve([FromBody] ApproveCodeRequest request)
        {
            int code = request.Appcode;

            // Only a pending row qualifies. A code that is already approved or rejected gets the
            // same "Code not found" reply as an unknown one.
            var qrAuth = _context.QrAuths.FirstOrDefault(u => u.ApprovalCode == code && u.Approved == 0 && u.IsRejected == 0);

            if (qrAuth == null)
            {
                return BadRequest(new { error = "Code not found" });
            }

            // These are the two flags that getqrstatus and reqauthlog check before handing out the
            // token or listing the session.
            qrAuth.Approved = 1;
            qrAuth.IsActive = 1;

            _context.SaveChanges();


            return Ok(new { status = 200, message = "success" });
        }

        [HttpPost("setqueueread")]
        public IActionResult SetQueueRead([FromBody] IdRequest request)
        {
            int id = request.Id;
            var message = _context.WaQueues.FirstOrDefault(u => u.Id == id);

            if (message == null)
            {
                return BadRequest(new { error = "Message not found" });
            }

            // Marking a message read deletes it from the queue outright rather than flagging it.
            _context.WaQueues.Remove(message);
            _context.SaveChanges();


            return Ok(new { status = 200, message = "success" });
        }
        // GetWaQueue

        [HttpGet("getwaqueue")]
        public IActionResult GetWaQueue()
        {
            // Returns the whole queue, with no filter or paging.
            var messages = _context.WaQueues.ToList();

            return Ok(new { status = 200, message = "ok", data = messages });
        }

        // Cancel Scan
        [HttpPost("cancelqr")]
        public IActionResult CancelQr([FromBody] TokenRequest request)
        {
            string token = request.Token;
            var qrAuth = _context.QrAuths.FirstOrDefault(u => u.QrToken == token);

            if (qrAuth == null)
            {
                return BadRequest(new { error = "Token not found" });
            }

            // Deleting the row makes a later getqrstatus on this token answer 403. The next
            // requestqrtoken for the user will also create a fresh row.
            _context.QrAuths.Remove(qrAuth);
            _context.SaveChanges();

            return Ok(new { status = 200, message = "success" });

        }


        // Get QR Approval Status
        [HttpPost("getqrstatus")]
        public IActionResult GetQrStatus([FromBody] TokenRequest request)
        {
            // The client polls this endpoint. An unknown token yields 403 rather than a not-found
            // reply.
            var qrAuth = _context.QrAuths.FirstOrDefault(u => u.QrToken == request.Token);

            if (qrAuth == null)
            {
                return StatusCode(403, new { error = "No token found in db", status = 403 });
            }

            // The JWT saved at requestqrtoken is released only after approve sets Approved to 1.
            // Otherwise authToken is an empty string, and the scanned, active and rejected flags
            // let the client tell the waiting states apart.
            if (qrAuth.Approved == 1)
            {
                return Ok(new { status = 200, message = "ok", authorized = true, authToken = qrAuth.AuthToken, scanned = qrAuth.IsScanned, isActive = qrAuth.IsActive, rejected = qrAuth.IsRejected });
            }
            else
                return Ok(new { status = 200, message = "ok", authorized = false, authToken = "", scanned = qrAuth.IsScanned, isActive = qrAuth.IsActive, rejected = qrAuth.IsRejected });

        }
        // Scanned qr
        [HttpPost("scanqr")]
        public async Task<IActionResult> ScanQr(
            [FromForm] string Token,
            [FromForm] string latitude,
            [FromForm] string longitude) // replace with model if needed
        {
            try
            {
                Console.WriteLine("Token: received");
                Console.WriteLine($"Latitude: {latitude}");
                Console.WriteLine($"Longitude: {longitude}");
                // The token and coordinates arrive as form fields, not as JSON.
                var tokenData = _context.QrAuths.FirstOrDefault(u => u.QrToken == Token);

                if (tokenData == null)
                {
                    return StatusCode(403, new { error = "No token found in db", status = 403 });
                }

                string qrToken = tokenData.QrToken;

                // Update QR
                tokenData.IsScanned = 1;
                // The scan flag and location are saved before the user lookup, so they persist
                // even when the user check below fails.
                tokenData.Latitude = latitude;
                tokenData.Longitude = longitude;
                _context.SaveChanges();

                string username = tokenData.Username;
                // The row's Username holds the email given at requestqrtoken, so it is matched
                // against Users.Email.
                var user = _context.Users.FirstOrDefault(u => u.Email == username);

                if (user == null)
                {
                    return BadRequest(new { error = "User not found" });
                }

                // Each supervisor number gets its own queue row with the approval code and scan
                // location. With no numbers on file, the scan still succeeds and nothing is
                // queued.
                var spvs = await _context.WaSpvNumbers.ToListAsync();
                int codeVerif = tokenData.ApprovalCode;
                DateTime now = DateTime.UtcNow; // atau DateTime.Now
                // Stored as a UTC string in year-month-day hour:minute:second form, the same
                // format used for QrAuth.Date.
                string formatDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                foreach (var spv in spvs)
                {
                    string number = spv.Number;
                    var waMessage = new WaQueue
                    {
                        Target = number,
                        User = username,
                        Date = formatDate,
                        ActionCode = codeVerif.ToString(),
                        UserLat = latitude,
                        UserLon = longitude,
                        Callsign = "welrorio"
                    };

                    // Rows are only tracked here. They are written together by the single
                    // SaveChangesAsync below.
                    _context.WaQueues.Add(waMessage);
                }

                await _context.SaveChangesAsync();


                return Ok(new { status = 200, message = "Scan success!", qrtoken = qrToken });

            }
            catch (Exception error)
            {
                Console.WriteLine("================QRSCAN ERROR=================");
                Console.WriteLine(error.Message);
                return StatusCode(500, new { error = error.Message });
            }
        }
        [HttpPost("requestqrtoken")]
        public async Task<IActionResult> RequestQrToken([FromBody] LoginRequest request)
        {
            try
            {
                // Captcha
                string reCaptchaSecret = "RECAPTCHA_SECRET_PLACEHOLDER";
                // An empty captcha response is refused before any outbound call is made.
                if (string.IsNullOrEmpty(request.Retoken))
                {
                    return Unauthorized(new { error = "Please solve the Captcha!" });
                }

                var httpClient = _httpClientFactory.CreateClient();
                // Posts the secret and the client's response as form fields to the reCAPTCHA
                // verification service. The configured URL is used when set.
                var response = await httpClient.PostAsync(_config["Recaptcha:VerifyUrl"] ?? "https://www.google.com/recaptcha/api/siteverify",
                    new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("secret", reCaptchaSecret),
                        new KeyValuePair<string, string>("response", request.Retoken)
                    }));

                var jsonString = await response.Content.ReadAsStringAsync();
                using var jsonDoc = JsonDocument.Parse(jsonString);
                var root = jsonDoc.RootElement;
                // GetProperty throws if the reply has no success field, and that lands in the 500
                // handler.
                bool success = root.GetProperty("success").GetBoolean();

                if (!success)
                {
                    return Unauthorized(new { error = "Captcha verification failed!" });
                }

                // Find User
                var user = _context.Users
                .FirstOrDefault(u => u.Email == request.Username);

                // An unknown user and a wrong password return the same message, so the reply does
                // not show which check failed.
                if (user == null)
                {
                    return Unauthorized(new { error = "Username atau password salah!" });
                }

                // verify password
                bool isPasswordValid = BCrypt.Net.BCrypt.Verify(request.Password, user.Password);
                if (!isPasswordValid)
                {
                    return Unauthorized(new { error = "Username atau password salah!" });

                }

                // Generate JWT Token
                var token = GenerateJwtToken(user.Email, user.Role);

                // Find old request with active status
                var existingQrAuth = _context.QrAuths.FirstOrDefault(q => q.Username == request.Username && q.IsScanned == 0 && q.IsActive == 0 && q.Approved == 0 && q.IsRejected == 0);

                // If found send back qr and return
                if (existingQrAuth != null)
                {

                    // An untouched pending request for this user is reused, so the client gets the
                    // same QR token. The JWT generated just above is discarded, and the stored
                    // AuthToken stays the one from the first request.
                    return Ok(new { qrToken = existingQrAuth.QrToken });
                }

                // Generate new qr token
                var qrToken = new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 16)
                    .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());

                // The QR token above has 16 characters, each drawn from 62 letters and digits by
                // the cryptographic generator. GetInt32 excludes its upper bound, so ApprovalCode
                // ranges from 100000 to 999999 and always has six digits.
                DateTime now = DateTime.UtcNow; // atau DateTime.Now
                string formatDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                // Generate Approval Number
                QrAuth newQrAuth = new QrAuth
                {
                    QrToken = qrToken,
                    Date = formatDate,
                    Username = request.Username,
                    Approved = 0,
                    AuthToken = token,
                    ApprovalCode = RandomNumberGenerator.GetInt32(100000, 1000000)
                };

                // IsScanned, IsActive and IsRejected are not set here, so they keep whatever
                // defaults the QrAuth model gives them. The reuse lookup above matches only rows
                // where they are zero.
                _context.QrAuths.Add(newQrAuth);
                _context.SaveChanges();

                // Both branches carry the same data under different property names. Admins get
                // authToken and qrToken; everyone else gets qrtoken and auth.
                if (user.Role == "admin")
                {
                    return Ok(new { username = request.Username, role = user.Role, authToken = token, qrToken = qrToken });
                }
                else
                    return Ok(new { qrtoken = qrToken, username = request.Username, role = user.Role, auth = token });

            }
            catch (Exception e)
            {
                return StatusCode(500, new { error = e.Message });
            }
        }

        [HttpGet("mobileconnect")]
        public IActionResult MobileConnect()
        {
            return Ok(new { status = 200, message = "Connected!" });
        }


        [HttpPost("logout")]
        public IActionResult ClientLogout(LogoutRequest request)
        {
            // Without [FromBody], the ApiController attribute still binds this complex type from
            // the request body.
            if (request == null)
            {
                return BadRequest(new { error = "Token is required" });
            }

            var token = request.AuthToken;

            if (token == null)
            {
                return BadRequest(new { error = "Token is required" });
            }

            // Logging out deletes the QR row that stores this JWT, which also drops it from
            // reqauthlog. The token string itself is not changed here.
            var qrAuth = _context.QrAuths.FirstOrDefault(u => u.AuthToken == token);

            if (qrAuth == null)
            {
                return BadRequest(new { error = "Token not found" });
            }

            _context.QrAuths.Remove(qrAuth);
            _context.SaveChanges();

            return Ok(new { status = 200, message = "success" });

        }

        // Login qr
        [HttpPost("login")]
        public IActionResult Login([FromBody] LoginRequest loginRequest)
        {
            try
            {
                // No body, or a field missing
                if (loginRequest == null || string.IsNullOrWhiteSpace(loginRequest.Username) || string.IsNullOrWhiteSpace(loginRequest.Password))
                {
                    return BadRequest(new { error = "Username dan password harus diisi!" });
                }

                // No database connection
                if (_context.Users == null)
                {
                    return StatusCode(500, new { error = "Database tidak terhubung!" });
                }

                // Find the user by name
                var user = _context.Users
                    .SingleOrDefault(u => u.Email == loginRequest.Username);

                if (user == null)
                {
                    return Unauthorized(new { error = "Username atau password salah!" });
                }

                // Check the password (bcrypt compares the plain text with the hash in the DB)
                bool passwordMatch = BCrypt.Net.BCrypt.Verify(loginRequest.Password, user.Password);

                if (!passwordMatch)
                {
                    return Unauthorized(new { error = "Username atau password salah!" });
                }

                // Generate JWT Token
                var token = GenerateJwtToken(user.Email, user.Role);

                // Unlike the QR flow, no QrAuth row is created, so this token never shows up in
                // reqauthlog, getqrstatus or logout.
                return Ok(new
                {
                    message = "Login Berhasil",
                    user = new
                    {
                        token,
                        id = user.Id,
                        role = user.Role

                    }
                });
            }
            catch (Exception e)
            {
                return StatusCode(500, new { error = e.Message });
            }

        }

        /// <summary>
        /// Builds an HMAC-SHA256 signed token with a name claim and a role claim. A null role
        /// becomes an empty role claim.
        /// </summary>
        private string GenerateJwtToken(string username, string? role)
        {

            // The configured key is stored encrypted and is decrypted before use. It must match
            // the key used to validate tokens, or tokens issued here will fail [Authorize].
            var secretKey = quasatix.Helpers.Encryption.DecryptJwt(_config["JwtSettings:SecretKey"]); // Key yg sama dgn di Program.cs
            var issuer = _config["JwtSettings:Issuer"];
            var audience = _config["JwtSettings:Audience"];
            var expiryInHours = _config["JwtSettings:ExpiryInHours"];
            Console.WriteLine("Generate Header=====================================");
            try
            {
                // Any missing setting throws. The rethrow below then makes the calling endpoint
                // answer 500.
                if (string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(issuer) || string.IsNullOrEmpty(audience) || string.IsNullOrEmpty(expiryInHours))
                {
                    throw new Exception("JWT settings belum dikonfigurasi dengan benar di appsettings.json!");
                }

                var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secretKey));
                var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

                var claims = new[]
                {
                new Claim(ClaimTypes.Name, username), // Jika menggunakan email, ganti dengan u.Username
                new Claim(ClaimTypes.Role, role ?? "")
                };

                // Expiry is local time plus ExpiryInHours parsed as a double; for example, 8 gives
                // eight hours. A non-numeric value throws FormatException.
                var token = new JwtSecurityToken(
                issuer,
                audience,
                claims,
                expires: DateTime.Now.AddHours(Convert.ToDouble(expiryInHours)),
                signingCredentials: creds);

                return new JwtSecurityTokenHandler().WriteToken(token);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // The bare throw keeps the original stack trace after the message is logged.
                throw;
            }

        }
    }
}

using Microsoft.AspNetCore.Mvc;
using quasatix.Data;
using quasatix.Models;
using System.Security.Cryptography;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Cors;

/// <summary>
/// Credentials come in as nullable strings; nothing here checks that they are present.
/// </summary>
public class LoginBasicRequest
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}

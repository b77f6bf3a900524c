/*
 * Issues a signed JWT to a user whose email matches, who is not suspended and whose password
 * checks out against the stored BCrypt hash. It also returns the permission names of the calling
 * user. SetupController creates the first user and grants it the "Admin" permission, and it works
 * only while the Users table is empty. GetMyPermissions parses the NameIdentifier claim that Login
 * writes, so it relies on tokens that carry the user id in that claim.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Controllers;

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class ForgotPasswordRequest
{
    public string Email { get; set; } = string.Empty;
}

public class ResetPasswordRequest
{
    public string Token { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public class CreateUserRequest
{
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Password { get; set; }
    public List<string>? Permissions { get; set; } // Permission Codes
}

public class UpdateUserRequest
{
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Password { get; set; }
    public List<string>? Permissions { get; set; }
}

public class AdminResetPasswordRequest
{
    public string? NewPassword { get; set; }
}

[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly CompanyDbContext _context;
    private readonly IConfiguration _configuration;

    public AuthController(CompanyDbContext context, IConfiguration configuration)
    {
        _context = context;
        _configuration = configuration;
    }

    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        // SingleOrDefaultAsync yields null when no user has this email and throws if more than one
        // does.
        var user = await _context.Users.SingleOrDefaultAsync(u => u.EmailAddress == request.Email);
        // Unknown email, suspended account and wrong password all get the same response, and
        // short-circuiting means Verify runs only for an existing, unsuspended user.
        if (user == null || user.IsSuspended || !BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash))
        {
            return Unauthorized(new { message = "Invalid email or password." });
        }

        // NameIdentifier carries the user id that GetMyPermissions parses back. The full name goes
        // in twice, under the standard Name claim type and under a custom "FullName" type.
        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()),
            new Claim(ClaimTypes.Email, user.EmailAddress),
            new Claim(ClaimTypes.Name, user.FullName),
            new Claim("FullName", user.FullName)
        };
        // The HMAC key is the UTF-8 bytes of the Jwt:Key setting, so a missing setting fails here
        // at request time rather than at startup.
        var key = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]!));
        // The token expires twelve hours after issue, counted in UTC, and is signed with
        // HMAC-SHA256 using the configured issuer and audience.
        var token = new JwtSecurityToken(
            issuer: _configuration["Jwt:Issuer"],
            audience: _configuration["Jwt:Audience"],
            claims: claims,
            expires: DateTime.UtcNow.AddHours(12),
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));

        return Ok(new
        {
            token = new JwtSecurityTokenHandler().WriteToken(token),
            userId = user.UserId,
            email = user.EmailAddress,
            fullName = user.FullName
        });
    }

    [Authorize]
    [HttpGet("my-permissions")]
    public async Task<IActionResult> GetMyPermissions()
    {
        // Guid.Parse throws if the claim does not hold a Guid, so this expects tokens issued by
        // Login.
        var userId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // Follows each UserPermission to its Permission and returns only the names, and gives an
        // empty list when the user has none.
        var permissions = await _context.UserPermissions
            .Where(up => up.UserId == userId)
            .Select(up => up.Permission.PermissionName)
            .ToListAsync();
        return Ok(permissions);
    }
}

public class SeedAdminRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
}

[ApiController]
[Route("api/[controller]")]
public class SetupController : ControllerBase
{
    private readonly CompanyDbContext _context;

    public SetupController(CompanyDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Once any user exists this always answers 403, so it can only create the very first account.
    /// </summary>
    [HttpPost("seed-admin")]
    public async Task<IActionResult> SeedAdmin([FromBody] SeedAdminRequest request)
    {
        // Check if any user exists. If yes, fail this specific endpoint (or encourage use of normal user management)
        if (await _context.Users.AnyAsync())
        {
            return StatusCode(403, new { message = "Initial setup has already been completed. Use the User Management module to add users." });
        }

        var existingUser = await _context.Users.SingleOrDefaultAsync(u => u.EmailAddress == request.Email);
        if (existingUser != null)
        {
            return BadRequest(new { message = "A user with this email already exists." });
        }

        // Hash Password
        var passwordHash = BCrypt.Net.BCrypt.HashPassword(request.Password);

        var newUser = new User
        {
            EmailAddress = request.Email,
            FullName = request.FullName,
            PasswordHash = passwordHash
        };

        _context.Users.Add(newUser);
        // The user is saved first, so that its row exists before a UserPermission refers to its
        // UserId.
        await _context.SaveChangesAsync();

        // Ensure "Admin" permission exists
        var adminPermission = await _context.Permissions.FirstOrDefaultAsync(p => p.PermissionName == "Admin");
        // Reuses an existing "Admin" permission or creates one, and saves it so PermissionId is
        // set before the grant below uses it.
        if (adminPermission == null)
        {
            adminPermission = new Permission { PermissionName = "Admin" };
            _context.Permissions.Add(adminPermission);
            await _context.SaveChangesAsync();
        }

        // Grant Admin to new user
        _context.UserPermissions.Add(new UserPermission
        {
            UserId = newUser.UserId,
            PermissionId = adminPermission.PermissionId
        });
        await _context.SaveChangesAsync();

        return Ok(new { message = "Admin user created successfully with full access." });
    }
}

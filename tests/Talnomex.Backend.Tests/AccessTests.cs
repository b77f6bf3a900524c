/*
 * Signs in through the setup and auth endpoints of the shared AppServer fixture, in one ordered
 * scenario: the first seed-admin call creates a user holding Admin and a second is forbidden, and
 * the first admin's credentials then give a bearer token whose permission list includes Admin.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Talnomex.Backend.Tests;

// First admin and sign-in.
public class AccessTests(AppServer app) : IClassFixture<AppServer>
{
    [Fact]
    public async Task SeedAdmin_CreatesTheFirstAdmin_ThenRefusesASecond()
    {
        using var client = app.Anonymous();
        var first = await client.PostAsJsonAsync("/api/Setup/seed-admin", new { email = "first@test.example", password = "Secret#1", fullName = "First" });
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        // Reads the database directly, and exactly one Admin grant must exist after the first
        // seed.
        Assert.Equal(1L, await app.ScalarAsync(
            "SELECT count(*) FROM \"UserPermissions\" up JOIN \"Permissions\" p ON p.\"PermissionId\" = up.\"PermissionId\" WHERE p.\"PermissionName\" = 'Admin'"));

        var second = await client.PostAsJsonAsync("/api/Setup/seed-admin", new { email = "second@test.example", password = "Secret#2", fullName = "Second" });
        Assert.Equal(HttpStatusCode.Forbidden, second.StatusCode);

        var token = await app.LoginAsync("first@test.example", "Secret#1");
        using var signedIn = app.Anonymous();
        signedIn.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var permissions = await signedIn.GetFromJsonAsync<List<string>>("/api/Auth/my-permissions");
        Assert.Contains("Admin", permissions!);

        // The anonymous client never got the token, so it must get 401 rather than 403, and so
        // must a wrong password.
        var anonymous = await client.GetAsync("/api/Auth/my-permissions");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

        var wrong = await client.PostAsJsonAsync("/api/Auth/login", new { email = "first@test.example", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }
}

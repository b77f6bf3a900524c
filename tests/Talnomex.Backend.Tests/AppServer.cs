/*
 * Runs the built backend as a separate dotnet process on a loopback port, against a PostgreSQL
 * database whose name is unique to this fixture, and tears both down afterwards. InitializeAsync
 * picks a port no other fixture holds, passes the connection string and environment through
 * environment variables, copies both output streams into a locked log buffer and polls a version
 * endpoint until the program answers. The clients and ScalarAsync rely on BaseUrl and Database, so
 * they work only after initialization. DisposeAsync kills the process before it drops the
 * database.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Npgsql;

namespace Talnomex.Backend.Tests;

/// <summary>
/// Starts the real program (its own Main) as a process on a free port, against a fresh PostgreSQL
/// database, and drops both when the test class is done.
/// </summary>
public sealed class AppServer : IAsyncLifetime
{
    public const string AdminEmail = "admin@test.example";
    public const string AdminPassword = "Admin#12345";

    private Process? _process;
    /// <summary>
    /// Both output callbacks run on other threads than readers of Log, so every access locks this
    /// builder.
    /// </summary>
    private readonly System.Text.StringBuilder _log = new();

    /// <summary>
    /// Static, so it spans every AppServer in the test run; TakePort returns false for a port
    /// already handed to any fixture.
    /// </summary>
    private static readonly HashSet<int> PortsGiven = new();
    private static bool TakePort(int port) { lock (PortsGiven) return PortsGiven.Add(port); }
    public string Database { get; } = "talnomex_test_" + Guid.NewGuid().ToString("N")[..12];
    public string BaseUrl { get; private set; } = "";
    public string RepoRoot { get; } = FindRepoRoot();
    public string AppDirectory { get; private set; } = "";
    public string Log { get { lock (_log) return _log.ToString(); } }

    public static string PgHost => Environment.GetEnvironmentVariable("TALNOMEX_PGHOST") ?? "127.0.0.1";
    public static string RunDirectory => Environment.GetEnvironmentVariable("TALNOMEX_RUN") ?? "/tmp/talnomex-run";
    /// <summary>
    /// DisposeAsync passes "postgres" here so it can drop the fixture database while connected to a
    /// different one.
    /// </summary>
    public static string ConnectionString(string database) =>
        $"Host={PgHost};Port=5432;Database={database};Username=talnomex;Password=talnomex";

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "Talnomex.Backend.csproj"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found");
    }

    public async Task InitializeAsync()
    {
        // Takes the folder above the target-framework folder, e.g. Debug from bin/Debug/net10.0,
        // so the program must be built in the tests' configuration.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name; // Debug or Release
        AppDirectory = Path.Combine(RepoRoot, "src", "bin", config, "net10.0");
        // The system may hand a freed port out again; two servers on one port would share one database.
        int port;
        do
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        } while (!TakePort(port));
        BaseUrl = $"http://127.0.0.1:{port}";

        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppDirectory, "Talnomex.Backend.dll")}\" --urls {BaseUrl}")
        {
            WorkingDirectory = AppDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment["ConnectionStrings__DefaultConnection"] = ConnectionString(Database);
        psi.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var probe = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        // Up to 240 attempts 500 ms apart, about two minutes; any status but 503 counts as
        // started, refused connections are ignored, and an exited process fails at once with its
        // log.
        for (int i = 0; i < 240; i++)
        {
            if (_process.HasExited) throw new InvalidOperationException("The program stopped:\n" + Log);
            try
            {
                var r = await probe.GetAsync("/api/Settings/version");
                if (r.StatusCode != HttpStatusCode.ServiceUnavailable) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(500);
        }
        throw new TimeoutException("The program did not start:\n" + Log);
    }

    public async Task DisposeAsync()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        // Clears pooled Npgsql connections, which ScalarAsync leaves open to the test database.
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(ConnectionString("postgres"));
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)", conn);
        for (int attempt = 1; ; attempt++)
        {
            // A PostgresException is retried after one second on attempts 1 to 4; the fifth
            // failure propagates.
            try { await cmd.ExecuteNonQueryAsync(); return; }
            catch (PostgresException) when (attempt < 5) { await Task.Delay(1000); }
        }
    }

    public HttpClient Anonymous() => new() { BaseAddress = new Uri(BaseUrl) };

    /// <summary>Creates the first admin through api/Setup (once) and signs in as that user.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        var client = Anonymous();
        // The response is not checked, so a repeat call after the admin exists still goes on to
        // log in.
        await client.PostAsJsonAsync("/api/Setup/seed-admin", new { email = AdminEmail, password = AdminPassword, fullName = "Test Admin" });
        var token = await LoginAsync(AdminEmail, AdminPassword);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public async Task<string> LoginAsync(string email, string password)
    {
        using var client = Anonymous();
        var response = await client.PostAsJsonAsync("/api/Auth/login", new { email, password });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return body.GetProperty("token").GetString()!;
    }

    /// <summary>Runs a query against the program's database and returns the first column of the first row.</summary>
    public async Task<object?> ScalarAsync(string sql)
    {
        await using var conn = new NpgsqlConnection(ConnectionString(Database));
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        // Opens a connection per call; an UPDATE or other statement with no rows yields null.
        return await cmd.ExecuteScalarAsync();
    }
}

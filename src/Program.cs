/*
 * Gathers the static callbacks that the web host's startup uses: JSON, CORS, PostgreSQL and JWT
 * bearer setup, three request middlewares, static-file header hooks, and small predicates and
 * selectors passed as delegates. Each middleware takes the context and a next delegate. The two
 * rewriters always call next after possibly changing PathBase or Path, while the portal check can
 * end the request with a 403 instead. The class keeps no fields, so the methods share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.BankIntegration;

internal partial class Program
{
    /// <summary>
    /// Ignores the service provider and builds a new mock connector fixed to the StandardBank bank
    /// type on each call.
    /// </summary>
    private static IBankConnector CreateBankConnector(IServiceProvider sp)
    {
        return new MockBankConnector(BankType.StandardBank);
    }

    private static void ConfigureJsonOptions(Microsoft.AspNetCore.Mvc.JsonOptions options)
    {
        // IgnoreCycles writes null for an object already being serialized higher up the same
        // graph, so entity graphs with back-references do not throw; the next line also leaves out
        // null properties.
        options.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles;
        options.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        // Enums are written as their member names instead of numbers.
        options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
    }

    private static void ConfigureCors(CorsOptions options)
    {
        // Registers a named policy, which takes effect only where a policy of this name is
        // applied.
        options.AddPolicy("AllowAll", builder =>
        {
            builder.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader();
        });
    }

    private static void ConfigureDatabase(DbContextOptionsBuilder options, string connectionString)
    {
        options.UseNpgsql(connectionString);
    }

    private static void ConfigureJwtBearer(JwtBearerOptions options, IConfiguration configuration, string jwtKey)
    {
        // All four checks are on: issuer and audience must match the Jwt:Issuer and Jwt:Audience
        // settings, the token must be within its lifetime, and its signature must verify with a
        // symmetric key built from the UTF-8 bytes of jwtKey.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = configuration["Jwt:Issuer"],
            ValidAudience = configuration["Jwt:Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey))
        };
    }

    // Moves any prefix in front of "/api/" into the path base when the host did not set one.
    private static async Task RewriteApiPathBaseAsync(HttpContext context, Func<Task> next)
    {
        string? path = context.Request.Path.Value;
        if (!string.IsNullOrEmpty(path))
        {
            // Only the first '/api/' counts, matched without regard to case.
            int apiIndex = path.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            // Example: '/erp/api/Orders' with an empty PathBase gives apiIndex 4, so PathBase
            // becomes '/erp' and Path '/api/Orders'. A path that already starts with '/api/' has
            // index 0 and is left alone, as is any request whose PathBase is already set.
            if (apiIndex > 0 && string.IsNullOrEmpty(context.Request.PathBase.Value))
            {
                string pathBase = path.Substring(0, apiIndex);
                context.Request.PathBase = pathBase;
                context.Request.Path = path.Substring(apiIndex);
            }
        }
        // Runs for every request, whether or not it was rewritten.
        await next();
    }

    // Serves extensionless front-end routes from the matching .html page.
    private static async Task RewriteFrontendRouteAsync(HttpContext context, Func<Task> next, string frontendPath)
    {
        string? path = context.Request.Path.Value;
        if (!string.IsNullOrEmpty(path))
        {
            // One trailing slash is dropped, so '/' becomes empty and passes through untouched.
            string trimmedPath = path.EndsWith('/') ? path.Substring(0, path.Length - 1) : path;
            // A path holding '/api/' or '/Uploads/' anywhere, in any case, is left for the backend
            // and upload handlers.
            bool isBackendRoute = trimmedPath.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                || trimmedPath.Contains("/api/", StringComparison.OrdinalIgnoreCase)
                || trimmedPath.StartsWith("/Uploads/", StringComparison.OrdinalIgnoreCase)
                || trimmedPath.Contains("/Uploads/", StringComparison.OrdinalIgnoreCase);

            // A dot anywhere marks a request for a real file, such as a script or image, so it is
            // not rewritten.
            if (!string.IsNullOrEmpty(trimmedPath) && !isBackendRoute && !trimmedPath.Contains("."))
            {
                // Example: '/sales/orders/' becomes 'sales/orders' under frontendPath and is
                // checked as 'sales/orders.html'. If that file exists, Path becomes
                // '/sales/orders.html'.
                string relativePath = trimmedPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                string htmlFile = Path.Combine(frontendPath, relativePath + ".html");
                if (File.Exists(htmlFile))
                {
                    context.Request.Path = trimmedPath + ".html";
                }
                else
                {
                    // Otherwise only the last segment is tried at the front-end root:
                    // '/sales/orders' falls back to 'orders.html' and Path becomes '/orders.html'.
                    // If neither file exists, the path stays as it was.
                    int lastSlash = trimmedPath.LastIndexOf('/');
                    string pageName = lastSlash >= 0 ? trimmedPath.Substring(lastSlash + 1) : trimmedPath;
                    string pageFile = Path.Combine(frontendPath, pageName + ".html");
                    if (File.Exists(pageFile))
                    {
                        context.Request.Path = "/" + pageName + ".html";
                    }
                }
            }
        }
        await next();
    }

    private static void ApplyUploadSecurityHeaders(StaticFileResponseContext ctx)
    {
        // nosniff stops browsers from guessing another content type. The policy blocks every
        // source except same-origin and data: images and inline styles, and applies sandbox to the
        // document.
        ctx.Context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        ctx.Context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; img-src 'self' data:; style-src 'unsafe-inline'; sandbox";
    }

    private static void ApplyNoCacheHeaders(StaticFileResponseContext ctx)
    {
        // The three headers cover HTTP/1.1 caches, HTTP/1.0 caches and an already-past expiry, so
        // these files are fetched fresh on each request.
        ctx.Context.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
        ctx.Context.Response.Headers["Pragma"] = "no-cache";
        ctx.Context.Response.Headers["Expires"] = "0";
    }

    // Restricts portal tokens to their own endpoints.
    private static async Task RestrictPortalAccessAsync(HttpContext context, Func<Task> next)
    {
        // Anonymous requests, and tokens with any other role, pass straight through; the checks
        // below apply only to authenticated portal roles.
        if (context.User.Identity?.IsAuthenticated ?? false)
        {
            // The role is read from the standard role claim type first, then from a raw 'role'
            // claim, which covers tokens whose claims were not mapped to the long type names.
            string? role = context.User.FindFirst(ClaimTypes.Role)?.Value ?? context.User.FindFirst("role")?.Value;

            if (string.Equals(role, "CustomerPortal", StringComparison.OrdinalIgnoreCase))
            {
                string path = context.Request.Path.Value ?? string.Empty;
                // Only '/api/' paths are limited; page and file requests go on unchanged.
                if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                {
                    // Allowed are anything under /api/CustomerPortal, company logos, and the exact
                    // my-permissions and version endpoints; every comparison ignores case.
                    bool allowed = path.StartsWith("/api/CustomerPortal", StringComparison.OrdinalIgnoreCase)
                        || path.Equals("/api/Auth/my-permissions", StringComparison.OrdinalIgnoreCase)
                        || path.StartsWith("/api/Company/logo/", StringComparison.OrdinalIgnoreCase)
                        || path.Equals("/api/Settings/version", StringComparison.OrdinalIgnoreCase);
                    if (!allowed)
                    {
                        // Returning without calling next ends the pipeline here, so no later
                        // middleware or endpoint runs.
                        context.Response.StatusCode = 403;
                        await context.Response.WriteAsJsonAsync(new ApiResponse<string>("Access denied: Customer Portal tokens cannot access internal ERP endpoints."));
                        return;
                    }
                }
            }
            else if (string.Equals(role, "EmployeePortal", StringComparison.OrdinalIgnoreCase))
            {
                string path = context.Request.Path.Value ?? string.Empty;
                if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                {
                    // The employee list mirrors the customer one with its own prefix, but without
                    // the my-permissions endpoint.
                    bool allowed = path.StartsWith("/api/EmployeePortal", StringComparison.OrdinalIgnoreCase)
                        || path.StartsWith("/api/Company/logo/", StringComparison.OrdinalIgnoreCase)
                        || path.Equals("/api/Settings/version", StringComparison.OrdinalIgnoreCase);
                    if (!allowed)
                    {
                        context.Response.StatusCode = 403;
                        await context.Response.WriteAsJsonAsync(new ApiResponse<string>("Access denied: Employee Portal tokens cannot access internal ERP endpoints."));
                        return;
                    }
                }
            }
        }
        await next();
    }

    private static bool DirectoryExists(string d) => Directory.Exists(d);

    private static string GetFullPath(string d) => Path.GetFullPath(d);

    private static bool IsDirectoryNamed(string d, string dirName)
    {
        return string.Equals(Path.GetFileName(d), dirName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive, so 'password' and 'PasswordHash' both count as password settings and are
    /// excluded.
    /// </summary>
    private static bool IsNotPasswordSetting(string p) => !p.StartsWith("Password", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ordinal and case-sensitive, unlike the password check above.
    /// </summary>
    private static bool StartsWithPrefix(string n, string prefix) => n.StartsWith(prefix, StringComparison.Ordinal);

    /// <summary>
    /// A SortOrder of 0 is treated as not yet sorted.
    /// </summary>
    private static bool IsUnsortedCustomerGroup(CustomerGroup g) => g.SortOrder == 0;

    private static bool IsUnsortedSupplierGroup(SupplierGroup g) => g.SortOrder == 0;

    private static DateTime GetLastWriteTimeUtc(FileInfo f) => f.LastWriteTimeUtc;

    private static bool IsAllowedFile(FileInfo f, HashSet<string> allowedExts)
    {
        // FileInfo.Extension includes the leading dot, so the set must hold entries such as
        // '.jpg', and case matching follows the set's comparer. Files of 1024 bytes or less are
        // rejected.
        return allowedExts.Contains(f.Extension) && f.Length > 1024L;
    }

    private static string GetCategoryName(AccountCategory c) => c.CategoryName;

    private static int GetCategoryId(AccountCategory c) => c.CategoryId;

    private static int GetCategoryId(Dictionary<string, int> catMap, string name)
    {
        if (catMap.TryGetValue(name, out int categoryId))
        {
            return categoryId;
        }
        // A missing name logs a warning and returns the first value in the dictionary's
        // enumeration order, or 0 when the map is empty.
        Console.WriteLine("WARNING: Category '" + name + "' not found. Defaulting to first available.");
        return catMap.Values.FirstOrDefault();
    }

    /// <summary>
    /// Renders a pair as 'Key=Value', for example 'Customers=12'.
    /// </summary>
    private static string FormatCount(KeyValuePair<string, int> kv) => $"{kv.Key}={kv.Value}";

    /// <summary>
    /// These predicates match property names exactly and case-sensitively, for picking members out
    /// of reflected types.
    /// </summary>
    private static bool IsNoProperty(PropertyInfo p) => p.Name == "No";

    private static bool IsNameProperty(PropertyInfo p) => p.Name == "Name";

    private static bool IsCatProperty(PropertyInfo p) => p.Name == "Cat";

    private static bool IsParentProperty(PropertyInfo p) => p.Name == "Parent";

    private static bool IsBankAccountProperty(PropertyInfo p) => p.Name == "IsBankAccount";

    private static Guid GetFinancialYearId(FinancialPeriod p) => p.FinancialYearId;
}

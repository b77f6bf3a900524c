/*
 * Maintains the company's details, stored as a single row that is read with FirstOrDefault, and
 * handles its logo. The GET and PUT actions first patch older databases with the banking columns.
 * GET creates a default row when none exists, while PUT and logo upload return 404 without one.
 * Uploaded logos are written to an Uploads folder under the content root, and their URL-style path
 * is stored on the row. Two anonymous endpoints expose the name and the resolved logo path, and
 * serve logo files with fallbacks to a sibling Frontend folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class CompanyController : ControllerBase
{
    private readonly CompanyDbContext _context;
    private readonly IWebHostEnvironment _environment;

    public CompanyController(CompanyDbContext context, IWebHostEnvironment environment)
    {
        _context = context;
        _environment = environment;
    }

    /// <summary>
    /// Because this flag is static, it is shared by every controller instance for the life of the
    /// process. After one successful run, later requests skip the ALTER statements.
    /// </summary>
    private static bool _companySchemaVerified;

    /// <summary>
    /// Idempotently ensures the banking-detail columns exist on a database created by an
    /// older version. <c>ADD COLUMN IF NOT EXISTS</c> is a no-op on a current database.
    /// </summary>
    private async Task EnsureCompanySchemaAsync()
    {
        if (_companySchemaVerified) return;
        try
        {
            await _context.Database.ExecuteSqlRawAsync(@"
                    ALTER TABLE ""CompanyInformation"" ADD COLUMN IF NOT EXISTS ""BankName"" character varying(100);
                    ALTER TABLE ""CompanyInformation"" ADD COLUMN IF NOT EXISTS ""BankBranchCode"" character varying(20);
                    ALTER TABLE ""CompanyInformation"" ADD COLUMN IF NOT EXISTS ""BankAccountNumber"" character varying(30);
                ");
            // The flag is set only after the SQL succeeds. A failure leaves it false, so the next
            // request tries again.
            _companySchemaVerified = true;
        }
        catch
        {
            // Non-fatal: the check is retried on the next request.
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetCompanyInformation()
    {
        await EnsureCompanySchemaAsync();
        // No ordering is applied, so if more than one row exists, whichever row the database
        // returns first is used.
        var companyInfo = await _context.CompanyInformation.FirstOrDefaultAsync();

        // This is the only place that creates the record, so PUT and logo upload answer 404 until
        // a GET has run.
        if (companyInfo == null)
        {
            // Initialize default record if not present
            companyInfo = new CompanyInformation
            {
                CompanyName = "New Company",
                LogoPath = ResolveLogoPath(null)
            };
            _context.CompanyInformation.Add(companyInfo);
            await _context.SaveChangesAsync();
        }
        else if (string.IsNullOrWhiteSpace(companyInfo.LogoPath))
        {
            // The resolved path is set on the entity that is returned, but this branch makes no
            // SaveChangesAsync call.
            companyInfo.LogoPath = ResolveLogoPath(null);
        }

        return Ok(companyInfo);
    }

    [HttpPut]
    public async Task<IActionResult> UpdateCompanyInformation([FromBody] CompanyInformation updateRequest)
    {
        await EnsureCompanySchemaAsync();
        var companyInfo = await _context.CompanyInformation.FirstOrDefaultAsync();
        if (companyInfo == null) return NotFound("Company information record not found.");

        // Every listed field is overwritten, including with null when the request omits it.
        // LogoPath and unlisted fields keep their stored values.
        companyInfo.CompanyName = updateRequest.CompanyName;
        companyInfo.RegistrationNo = updateRequest.RegistrationNo;
        companyInfo.VatNo = updateRequest.VatNo;
        companyInfo.AddressDetails = updateRequest.AddressDetails;
        companyInfo.PhoneNumber = updateRequest.PhoneNumber;
        companyInfo.BankingDetails = updateRequest.BankingDetails;
        companyInfo.BankName = updateRequest.BankName;
        companyInfo.BankBranchCode = updateRequest.BankBranchCode;
        companyInfo.BankAccountNumber = updateRequest.BankAccountNumber;
        companyInfo.EmailAddress = updateRequest.EmailAddress;
        companyInfo.PayeReference = updateRequest.PayeReference;
        companyInfo.UifReference = updateRequest.UifReference;
        companyInfo.SdlReference = updateRequest.SdlReference;
        companyInfo.TradeName = updateRequest.TradeName;
        companyInfo.Sic7Code = updateRequest.Sic7Code;
        companyInfo.ContactSurname = updateRequest.ContactSurname;
        companyInfo.ContactInitials = updateRequest.ContactInitials;
        companyInfo.ContactFirstNames = updateRequest.ContactFirstNames;
        companyInfo.ContactNumber = updateRequest.ContactNumber;
        companyInfo.PhysicalUnitNo = updateRequest.PhysicalUnitNo;
        companyInfo.PhysicalComplexName = updateRequest.PhysicalComplexName;
        companyInfo.PhysicalStreetNo = updateRequest.PhysicalStreetNo;
        companyInfo.PhysicalStreetName = updateRequest.PhysicalStreetName;
        companyInfo.PhysicalSuburb = updateRequest.PhysicalSuburb;
        companyInfo.PhysicalCity = updateRequest.PhysicalCity;
        companyInfo.PhysicalPostalCode = updateRequest.PhysicalPostalCode;

        await _context.SaveChangesAsync();
        return Ok(companyInfo);
    }

    [HttpPost("upload-logo")]
    public async Task<IActionResult> UploadLogo(IFormFile file)
    {
        // A null or zero-length upload is rejected before any database or disk work.
        if (file == null || file.Length == 0) return BadRequest("No file uploaded.");

        // Limit to 5 MB
        if (file.Length > 5 * 1024 * 1024) return BadRequest("Logo file size cannot exceed 5 MB.");

        // Restrict extensions to images
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        // The extension comes from the client's file name in lower case, so "LOGO.PNG" passes as
        // ".png". Unlike the fallback scan in ResolveLogoPath, this list does not accept ".svg".
        var allowedExts = new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" };
        if (string.IsNullOrEmpty(ext) || !allowedExts.Contains(ext))
        {
            return BadRequest("Only image files (.png, .jpg, .jpeg, .gif, .webp) are allowed.");
        }

        // The record is checked before anything is written, so a missing record leaves no file on
        // disk.
        var companyInfo = await _context.CompanyInformation.FirstOrDefaultAsync();
        if (companyInfo == null) return NotFound("Company information record not found.");

        // Save physical file to the Uploads folder under the content root
        string uploadsDir = Path.Combine(_environment.ContentRootPath, "Uploads");
        if (!Directory.Exists(uploadsDir))
        {
            Directory.CreateDirectory(uploadsDir);
        }

        // A GUID name avoids collisions between uploads. Only the extension of the client's file
        // name is kept.
        string fileName = Guid.NewGuid().ToString() + ext;
        string filePath = Path.Combine(uploadsDir, fileName);

        // FileMode.Create overwrites any existing file, and the using block closes the stream
        // before the old logo is removed.
        using (var stream = new FileStream(filePath, FileMode.Create))
        {
            await file.CopyToAsync(stream);
        }

        // Clean up old logo file if present
        if (!string.IsNullOrEmpty(companyInfo.LogoPath))
        {
            // The stored path is joined to the content root after trimming its leading '/'. For
            // example, "/Uploads/a.png" becomes <root>/Uploads/a.png. The old file is deleted only
            // after the new one has been written.
            string oldFilePath = Path.Combine(_environment.ContentRootPath, companyInfo.LogoPath.TrimStart('/'));
            if (System.IO.File.Exists(oldFilePath))
            {
                System.IO.File.Delete(oldFilePath);
            }
        }

        // The path is stored in the same "/Uploads/<name>" form that ResolveLogoPath returns.
        companyInfo.LogoPath = "/Uploads/" + fileName;
        await _context.SaveChangesAsync();

        return Ok(new { LogoPath = companyInfo.LogoPath });
    }

    [HttpGet("branding")]
    [AllowAnonymous]
    public async Task<IActionResult> GetPublicBranding()
    {
        // The query projects only the name and logo path, so the anonymous caller receives nothing
        // else from the row.
        var companyInfo = await _context.CompanyInformation.AsNoTracking()
            .Select(c => new { c.CompanyName, c.LogoPath }).FirstOrDefaultAsync();
        var logoPath = ResolveLogoPath(companyInfo?.LogoPath);
        return Ok(new
        {
            CompanyName = string.IsNullOrWhiteSpace(companyInfo?.CompanyName) ? "Talnomex" : companyInfo!.CompanyName,
            LogoPath = logoPath
        });
    }

    /// <summary>
    /// The path is resolved in three steps. First comes the configured path's file name, if that
    /// file exists in Uploads. Next is the most recently written image file in Uploads. Last is a
    /// fixed default. Backslashes are normalised first, so "\Uploads\a.png" reduces to "a.png" and
    /// gives "/Uploads/a.png" when the file exists.
    /// </summary>
    private string ResolveLogoPath(string? configuredLogoPath)
    {
        string uploadsDir = Path.Combine(_environment.ContentRootPath, "Uploads");

        if (!string.IsNullOrWhiteSpace(configuredLogoPath))
        {
            string fileName = Path.GetFileName(configuredLogoPath.Replace('\\', '/'));
            if (!string.IsNullOrEmpty(fileName) &&
                System.IO.File.Exists(Path.Combine(uploadsDir, fileName)))
            {
                return "/Uploads/" + fileName;
            }
        }

        if (Directory.Exists(uploadsDir))
        {
            var allowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg"
            };

            // Files of 1024 bytes or less are skipped, and the newest by last-write time wins
            // among the remaining image files.
            var latestFile = new DirectoryInfo(uploadsDir)
                .GetFiles()
                .Where(f => allowedExtensions.Contains(f.Extension) && f.Length > 1024)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();

            if (latestFile != null)
            {
                return "/Uploads/" + latestFile.Name;
            }
        }

        // The default path is returned without checking that the file exists.
        return "/Uploads/talnomex-logo.png";
    }

    [HttpGet("logo/{fileName}")]
    [AllowAnonymous]
    public IActionResult GetLogo(string fileName)
    {
        // GetFileName keeps only the last path segment. For example, "../x.png" becomes "x.png",
        // so only a bare name is joined to the folders below.
        var safeName = Path.GetFileName(fileName);
        if (string.IsNullOrEmpty(safeName))
        {
            return BadRequest();
        }

        string uploadsDir = Path.Combine(_environment.ContentRootPath, "Uploads");
        string filePath = Path.Combine(uploadsDir, safeName);

        if (!System.IO.File.Exists(filePath))
        {
            // When the file is not in Uploads, the same name is looked up in a Frontend folder
            // beside the content root. Failing that, the default logo there is used, and if that
            // is missing too the result is 404.
            string frontendFile = Path.GetFullPath(Path.Combine(_environment.ContentRootPath, "..", "Frontend", safeName));
            if (System.IO.File.Exists(frontendFile))
            {
                filePath = frontendFile;
            }
            else
            {
                string defaultLogo = Path.GetFullPath(Path.Combine(_environment.ContentRootPath, "..", "Frontend", "talnomex-logo.png"));
                if (System.IO.File.Exists(defaultLogo))
                {
                    filePath = defaultLogo;
                }
                else
                {
                    return NotFound();
                }
            }
        }

        // The MIME type follows the extension of the file actually served. Any extension not
        // listed, as well as ".png", is sent as image/png.
        var mimeType = "image/png";
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".jpg" || extension == ".jpeg") mimeType = "image/jpeg";
        else if (extension == ".svg") mimeType = "image/svg+xml";
        else if (extension == ".gif") mimeType = "image/gif";
        else if (extension == ".webp") mimeType = "image/webp";

        return PhysicalFile(filePath, mimeType);
    }
}

/*
 * Serves system settings through an authorized API, with only the version lookup open anonymously.
 * The list endpoint masks a non-empty SMTP_PASS as asterisks, and the update endpoint skips that
 * exact mask, so a client can send back a fetched list without overwriting the stored password.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class SettingsController : ControllerBase
    {
        private readonly CompanyDbContext _context;

        public SettingsController(CompanyDbContext context)
        {
            _context = context;
        }

        [AllowAnonymous]
        [HttpGet("version")]
        public async Task<IActionResult> GetVersion()
        {
            var version = await _context.SystemSettings
                .Where(s => s.SettingKey == "SYSTEM_VERSION")
                .Select(s => s.SettingValue)
                .FirstOrDefaultAsync();
            
            // A missing SYSTEM_VERSION row yields "Unknown" rather than null.
            return Ok(new { version = version ?? "Unknown" });
        }

        [HttpGet]
        public async Task<IActionResult> GetSettings()
        {
            // The entities are untracked, so the masking below changes only the returned copies
            // and a save cannot write them.
            var settings = await _context.SystemSettings.AsNoTracking().ToListAsync();
            
            foreach (var setting in settings)
            {
                if (string.Equals(setting.SettingKey, "SMTP_PASS", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(setting.SettingValue))
                {
                    setting.SettingValue = "********";
                }
            }
            
            return Ok(settings);
        }

        [HttpPut]
        public async Task<IActionResult> UpdateSettings([FromBody] List<SystemSetting> settings)
        {
            // A missing or empty body returns 400 before the database is touched.
            if (settings == null || !settings.Any())
            {
                return BadRequest("No settings provided.");
            }

            foreach (var setting in settings)
            {
                // The key match ignores case, and only the exact mask is skipped; any other value,
                // including empty, replaces the password.
                if (string.Equals(setting.SettingKey, "SMTP_PASS", StringComparison.OrdinalIgnoreCase) && setting.SettingValue == "********")
                {
                    continue;
                }

                // FindAsync looks up by primary key, with SettingKey as the key value; a match has
                // its value replaced, otherwise the posted object is inserted as is.
                var existingSetting = await _context.SystemSettings.FindAsync(setting.SettingKey);
                if (existingSetting != null)
                {
                    existingSetting.SettingValue = setting.SettingValue;
                }
                else
                {
                    _context.SystemSettings.Add(setting);
                }
            }

            // All edits and inserts are written by this single SaveChanges call after the loop.
            await _context.SaveChangesAsync();
            return Ok(new { message = "Settings updated successfully." });
        }
    }
}

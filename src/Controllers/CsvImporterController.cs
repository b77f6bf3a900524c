/*
 * Imports CSV files into the accounting data and manages the saved column-mapping templates that
 * describe them. A client first previews a file, then imports it either with mappings sent as JSON
 * or with a stored template that supplies type, delimiter, header row and mappings. The service
 * parses the file into rows, fingerprints the header row, and imports the rows. The controller
 * persists templates, keyed by import type plus header fingerprint, in its own database context.
 * Failures during preview or import come back as 400 responses that include the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class CsvImporterController : ControllerBase
    {
        private readonly CompanyDbContext _context;
        private readonly CsvImportService _importService;

        public CsvImporterController(CompanyDbContext context, CsvImportService importService)
        {
            _context = context;
            _importService = importService;
        }

        // --- TEMPLATES CRUD ---

        [HttpGet("templates")]
        public async Task<ActionResult<IEnumerable<CsvImportTemplate>>> GetTemplates([FromQuery] string type)
        {
            // The type is parsed case-insensitively, so "bank" and "Bank" select the same enum
            // value.
            if (!Enum.TryParse<CsvImportType>(type, true, out var importType))
            {
                return BadRequest("Invalid import type.");
            }

            var templates = await _context.CsvImportTemplates
                .Where(t => t.Type == importType)
                .OrderBy(t => t.Name)
                .ToListAsync();

            return Ok(templates);
        }

        [HttpPost("preview")]
        public async Task<IActionResult> Preview(
            [FromForm] IFormFile file,
            [FromForm] string importType,
            [FromForm] string delimiter,
            [FromForm] int? headerRowIndex)
        {
            // An empty upload is rejected before the type check, so a missing file wins over a bad
            // type.
            if (file == null || file.Length == 0)
                return BadRequest("No file uploaded.");

            if (!Enum.TryParse<CsvImportType>(importType, true, out var importTypeEnum))
                return BadRequest("Invalid import type.");

            try
            {
                // The stream is disposed when the try block ends, after the preview has been
                // awaited.
                using var stream = file.OpenReadStream();
                var result = await _importService.GeneratePreviewAsync(stream, importTypeEnum, delimiter, headerRowIndex);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Every exception from preview generation, whatever its kind, becomes a 400 with
                // its message.
                return BadRequest("Failed to generate preview: " + ex.Message);
            }
        }

        [HttpPost("import")]
        public async Task<IActionResult> Import(
            [FromForm] IFormFile file,
            [FromForm] string importType,
            [FromForm] string mappingsJson,
            [FromForm] string delimiter,
            [FromForm] int headerRowIndex,
            [FromForm] Guid? targetBankAccountId,
            [FromForm] bool saveAsNewTemplate,
            [FromForm] string newTemplateName)
        {
            if (file == null || file.Length == 0)
                return BadRequest("No file uploaded.");

            if (!Enum.TryParse<CsvImportType>(importType, true, out var importTypeEnum))
                return BadRequest("Invalid import type.");

            Services.Accounting.CsvImportService.ColumnMappings mappings;
            try
            {
                // Web defaults make property names camelCase and case-insensitive, so "dateColumn"
                // and "DateColumn" both bind.
                mappings = System.Text.Json.JsonSerializer.Deserialize<Services.Accounting.CsvImportService.ColumnMappings>(mappingsJson, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
                // The JSON literal null deserializes without throwing but yields null, so it needs
                // its own check.
                if (mappings == null)
                    return BadRequest("Invalid column mappings JSON.");
            }
            catch (Exception)
            {
                return BadRequest("Could not deserialize mappings JSON.");
            }

            try
            {
                // The file is read once into rows; the same rows feed both the header fingerprint
                // and the import.
                List<string[]> allLines;
                using (var stream = file.OpenReadStream())
                {
                    allLines = await _importService.ParseCsvAsync(stream, delimiter);
                }

                // If the user wants to save this mapping profile as a new template
                if (saveAsNewTemplate && !string.IsNullOrWhiteSpace(newTemplateName))
                {
                    // An out-of-range header index skips saving the template silently, yet the
                    // import below still runs.
                    if (headerRowIndex >= 0 && headerRowIndex < allLines.Count)
                    {
                        var headerRow = allLines[headerRowIndex].ToList();
                        // The fingerprint identifies the file layout from its header cells,
                        // letting a later upload match this template.
                        var fingerprint = _importService.GetHeaderFingerprint(headerRow);

                        // Check if a template already exists for this type and fingerprint
                        var existing = await _context.CsvImportTemplates.FirstOrDefaultAsync(t => t.Type == importTypeEnum && t.HeaderFingerprint == fingerprint);
                        if (existing != null)
                        {
                            existing.Name = newTemplateName;
                            existing.Delimiter = delimiter;
                            existing.HeaderRowIndex = headerRowIndex;
                            existing.ColumnMappingsJson = mappingsJson;
                        }
                        else
                        {
                            var newTemplate = new CsvImportTemplate
                            {
                                TemplateId = Guid.NewGuid(),
                                Name = newTemplateName,
                                Type = importTypeEnum,
                                HeaderFingerprint = fingerprint,
                                Delimiter = delimiter,
                                HeaderRowIndex = headerRowIndex,
                                ColumnMappingsJson = mappingsJson
                            };
                            _context.CsvImportTemplates.Add(newTemplate);
                        }

                        // The template is committed before the import starts, so it stays saved
                        // even if the import then fails.
                        await _context.SaveChangesAsync();
                    }
                }

                // Import the parsed rows
                int importedCount = await _importService.ImportDataAsync(
                    allLines,
                    importTypeEnum,
                    mappings,
                    delimiter,
                    headerRowIndex,
                    targetBankAccountId
                );

                // Only the count of imported records is returned, as { count }.
                return Ok(new { count = importedCount });
            }
            catch (Exception ex)
            {
                // Any failure while parsing, saving the template or importing is reported as a 400
                // with the exception text.
                return BadRequest("Import execution failed: " + ex.Message);
            }
        }

        [HttpGet("templates/{id}")]
        public async Task<ActionResult<CsvImportTemplate>> GetTemplate(Guid id)
        {
            var template = await _context.CsvImportTemplates.FindAsync(id);
            if (template == null)
                return NotFound("Template not found.");

            return Ok(template);
        }

        /// <summary>
        /// Imports using only a stored template, which replaces the type, delimiter, header index
        /// and mappings sent to the manual import.
        /// </summary>
        [HttpPost("import-with-template")]
        public async Task<IActionResult> ImportWithTemplate(
            [FromForm] IFormFile file,
            [FromForm] Guid templateId,
            [FromForm] Guid targetBankAccountId)
        {
            if (file == null || file.Length == 0)
                return BadRequest("No file uploaded.");

            var template = await _context.CsvImportTemplates.FindAsync(templateId);
            // An unknown template id is answered with 400 here, unlike GetTemplate, which answers
            // 404.
            if (template == null)
                return BadRequest("Linked CSV template not found.");

            Services.Accounting.CsvImportService.ColumnMappings mappings;
            try
            {
                // Mappings stored with the template are deserialized the same way as posted
                // mappings, so the JSON written by Import is read back without change.
                mappings = System.Text.Json.JsonSerializer.Deserialize<Services.Accounting.CsvImportService.ColumnMappings>(template.ColumnMappingsJson, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
                if (mappings == null)
                    return BadRequest("Invalid template column mappings.");
            }
            catch
            {
                return BadRequest("Could not parse template column mappings.");
            }

            try
            {
                List<string[]> allLines;
                using (var stream = file.OpenReadStream())
                {
                    allLines = await _importService.ParseCsvAsync(stream, template.Delimiter);
                }

                int importedCount = await _importService.ImportDataAsync(
                    allLines,
                    template.Type,
                    mappings,
                    template.Delimiter,
                    template.HeaderRowIndex,
                    targetBankAccountId
                );

                // The template name is echoed so the client can show which profile was applied.
                return Ok(new { count = importedCount, templateName = template.Name });
            }
            catch (Exception ex)
            {
                return BadRequest("Import execution failed: " + ex.Message);
            }
        }

        // --- TEMPLATES CRUD ---

        [HttpPost("templates")]
        public async Task<IActionResult> SaveTemplate([FromBody] CsvImportTemplate template)
        {
            // An empty id marks a new template; a fresh id is generated and the template is
            // inserted.
            if (template.TemplateId == Guid.Empty)
            {
                template.TemplateId = Guid.NewGuid();
                _context.CsvImportTemplates.Add(template);
            }
            else
            {
                var existing = await _context.CsvImportTemplates.FindAsync(template.TemplateId);
                if (existing != null)
                {
                    existing.Name = template.Name;
                    existing.Delimiter = template.Delimiter;
                    existing.HeaderRowIndex = template.HeaderRowIndex;
                    existing.ColumnMappingsJson = template.ColumnMappingsJson;
                    existing.Type = template.Type;
                    // A blank fingerprint in the request leaves the stored one untouched, so
                    // editing a template does not detach it from its file layout.
                    if (!string.IsNullOrEmpty(template.HeaderFingerprint))
                    {
                        existing.HeaderFingerprint = template.HeaderFingerprint;
                    }
                }
                else
                {
                    // A non-empty id that matches nothing is inserted under that client-supplied
                    // id rather than rejected.
                    _context.CsvImportTemplates.Add(template);
                }
            }

            await _context.SaveChangesAsync();
            // The response echoes the posted object, not the tracked existing row, so on update it
            // carries the request's values.
            return Ok(template);
        }

        [HttpDelete("templates/{id}")]
        public async Task<IActionResult> DeleteTemplate(Guid id)
        {
            var template = await _context.CsvImportTemplates.FindAsync(id);
            if (template == null)
                return NotFound();

            // Removing a template does not affect data already imported with it.
            _context.CsvImportTemplates.Remove(template);
            await _context.SaveChangesAsync();
            return NoContent();
        }
    }
}

/*
 * Stores uploaded attachments on disk under wwwroot/uploads and records each one in
 * TransactionAttachments, optionally linked to a journal entry, customer transaction or supplier
 * transaction. Upload checks size and extension, writes the file under a new GUID name, then saves
 * a row whose FilePath is the web-relative path. Listing filters rows by one of three link types.
 * Delete removes both the file and the row unless the linked journal entry is posted.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AttachmentsController : ControllerBase
{
    private readonly CompanyDbContext _context;
    private readonly string _uploadPath;

    public AttachmentsController(CompanyDbContext context)
    {
        _context = context;
        // The folder is resolved from the process working directory, and each controller instance
        // creates it if it is absent, so the first upload never fails on a missing directory.
        _uploadPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads");
        if (!Directory.Exists(_uploadPath))
        {
            Directory.CreateDirectory(_uploadPath);
        }
    }

    [HttpPost("upload")]
    public async Task<IActionResult> UploadFile(
        IFormFile file,
        [FromQuery] Guid? journalId,
        [FromQuery] Guid? customerTransId,
        [FromQuery] Guid? supplierTransId)
    {
        if (file == null || file.Length == 0)
            return BadRequest("No file uploaded.");

        // 20 MB limit
        const long maxFileSize = 20 * 1024 * 1024; // 20 MB
        if (file.Length > maxFileSize)
            return BadRequest("Attachment file size cannot exceed 20 MB.");

        // GetExtension keeps the leading dot and ToLowerInvariant lets "Report.PDF" match ".pdf";
        // a name with no dot yields an empty string, which is rejected below.
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        // Allowed extensions
        var allowedExtensions = new[] { ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".xlsx", ".xls", ".docx", ".doc", ".csv", ".txt" };
        if (string.IsNullOrEmpty(extension) || !Array.Exists(allowedExtensions, ext => ext == extension))
            return BadRequest("Unsupported file type. Allowed types: PDF, images, Excel, Word, CSV, TXT.");

        // The disk name is a fresh GUID plus the checked extension, so the client's file name
        // never forms part of the path; it is kept only in FileName.
        var safeFileName = $"{Guid.NewGuid()}{extension}";
        var filePath = Path.Combine(_uploadPath, safeFileName);

        using (var stream = new FileStream(filePath, FileMode.Create))
        {
            await file.CopyToAsync(stream);
        }

        // None of the three link ids is required, so a row may carry one, several or none of them.
        var attachment = new TransactionAttachment
        {
            FileName = Path.GetFileName(file.FileName),
            FileType = file.ContentType,
            FilePath = $"/uploads/{safeFileName}",
            JournalEntryId = journalId,
            CustomerTransactionId = customerTransId,
            SupplierTransactionId = supplierTransId,
            UploadedAt = DateTime.UtcNow
        };

        _context.TransactionAttachments.Add(attachment);
        await _context.SaveChangesAsync();

        return Ok(attachment);
    }

    [HttpGet("transaction/{type}/{id}")]
    public async Task<IActionResult> GetAttachments(string type, Guid id)
    {
        IQueryable<TransactionAttachment> query = _context.TransactionAttachments;

        // Matching ignores case, so "Journal" and "JOURNAL" both select the journal filter.
        if (type.ToLower() == "journal")
            query = query.Where(a => a.JournalEntryId == id);
        else if (type.ToLower() == "customer")
            query = query.Where(a => a.CustomerTransactionId == id);
        else if (type.ToLower() == "supplier")
            query = query.Where(a => a.SupplierTransactionId == id);
        else
            return BadRequest("Invalid transaction type.");

        var attachments = await query.ToListAsync();
        return Ok(attachments);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteAttachment(Guid id)
    {
        var attachment = await _context.TransactionAttachments.FindAsync(id);
        if (attachment == null) return NotFound();

        // Prevent deletion if posted
        bool isPosted = false;
        if (attachment.JournalEntryId.HasValue)
        {
            // Only journal-linked attachments are checked; customer or supplier links never block
            // deletion.
            isPosted = await _context.JournalEntries.AnyAsync(j => j.JournalId == attachment.JournalEntryId && j.IsPosted);
        }

        if (isPosted) return BadRequest("Cannot delete attachments from a posted transaction.");

        // Delete physical file
        var fullPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", attachment.FilePath.TrimStart('/'));
        // A file already missing from disk does not stop the row from being removed.
        if (System.IO.File.Exists(fullPath))
        {
            System.IO.File.Delete(fullPath);
        }

        _context.TransactionAttachments.Remove(attachment);
        await _context.SaveChangesAsync();

        return NoContent();
    }
}

/*
 * Manages the stored numbering sequences that produce document references, behind an authenticated
 * API at api/Numbering. Sequences can be listed, created and updated, and there is a fixed
 * catalogue of module keys to show. GetNext issues a reference inside a database transaction: it
 * locks the key's row, creates a default row for known keys that have none, raises LastNumber by
 * one and formats it with the prefix. Create and update both remove hyphens from the prefix and
 * share SequenceExists, which checks whether a ModuleKey is already in use.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class NumberingController : ControllerBase
    {
        /// <summary>
        /// Database context for the request, used for every read and write and for the transaction
        /// in GetNext.
        /// </summary>
        private readonly CompanyDbContext _context;

	        public NumberingController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<NumberingSequence>>> GetSequences()
        {
            // Sorted by ModuleKey so the list comes back in the same order every time.
            var list = await _context.NumberingSequences.OrderBy(s => s.ModuleKey).ToListAsync();
            return Ok(list);
        }

        /// <summary>
        /// A key and a readable label, used only by GetModules.
        /// </summary>
        public class ModuleInfo
        {
            public string Key { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }

        [HttpGet("modules")]
        public ActionResult<IEnumerable<ModuleInfo>> GetModules()
        {
            // A fixed catalogue, not read from the database. CUST_JOURNAL, SUPP_JOURNAL, STOCK_ADJ
            // and VAT_RETURN have no default prefix in GetNext, so GetNext returns NotFound for
            // them until a row is created.
            var modules = new List<ModuleInfo>
            {
                new ModuleInfo { Key = "GL_JOURNAL", Description = "General Ledger Journals" },
                new ModuleInfo { Key = "GL_TRANS", Description = "General Transactions (Bank/Manual)" },
                new ModuleInfo { Key = "SALES_QUOTATION", Description = "Customer Quotations" },
                new ModuleInfo { Key = "SALES_ORDER", Description = "Customer Sales Orders" },
                new ModuleInfo { Key = "SALES_INVOICE", Description = "Customer Tax Invoices" },
                new ModuleInfo { Key = "SALES_CREDITNOTE", Description = "Customer Credit Notes" },
                new ModuleInfo { Key = "SALES_DEBITNOTE", Description = "Customer Debit Notes" },
                new ModuleInfo { Key = "SALES_RECEIPT", Description = "Customer Receipts" },
                new ModuleInfo { Key = "SALES_RECEIPTS", Description = "Sales Receipts (Cash Book)" },
                new ModuleInfo { Key = "PURCHASE_SUPPLIERQUOTATION", Description = "Supplier Quotations / RFQs" },
                new ModuleInfo { Key = "PURCHASE_PURCHASEORDER", Description = "Supplier Purchase Orders" },
                new ModuleInfo { Key = "PURCHASE_SUPPLIERGRN", Description = "Supplier Goods Received Notes (GRN)" },
                new ModuleInfo { Key = "PURCHASE_SUPPLIERINVOICE", Description = "Supplier Invoices" },
                new ModuleInfo { Key = "PURCHASE_RETURNTOSUPPLIER", Description = "Supplier Credit Notes & Returns" },
                new ModuleInfo { Key = "PURCHASE_SUPPLIERDEBITNOTE", Description = "Supplier Debit Notes" },
                new ModuleInfo { Key = "PURCHASE_SUPPLIERPAYMENT", Description = "Supplier Payments / Remittances" },
                new ModuleInfo { Key = "CUST_JOURNAL", Description = "Customer Journals" },
                new ModuleInfo { Key = "SUPP_JOURNAL", Description = "Supplier Journals" },
                new ModuleInfo { Key = "STOCK_ADJ", Description = "Stock Adjustments" },
                new ModuleInfo { Key = "VAT_RETURN", Description = "VAT Return References" }
            };
            return Ok(modules);
        }

        [HttpPut("{key}")]
        public async Task<IActionResult> UpdateSequence(string key, NumberingSequence sequence)
        {
            // The key in the route must match the key in the body, so a request cannot rename one
            // key while it addresses another.
            if (key != sequence.ModuleKey)
            {
                return BadRequest();
            }

	            if (sequence.Prefix != null)
	            {
	                // Takes out every hyphen, so "INV-" is stored as "INV". CreateSequence does
	                // the same.
	                sequence.Prefix = sequence.Prefix.Replace("-", "");
	            }

            // Marks every property as modified, so the whole row, LastNumber included, is
            // overwritten with the values in the body.
            _context.Entry(sequence).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // EF raises this when the update touches no row. A missing key becomes 404, and
                // any other cause is thrown again.
                if (!SequenceExists(key))
                {
                    return NotFound();
                }
                throw;
            }

            return NoContent();
        }

        [HttpPost]
        public async Task<ActionResult<NumberingSequence>> CreateSequence(NumberingSequence sequence)
        {
            // Stops a second row with the same ModuleKey, which GetNext would otherwise find by
            // key.
            if (SequenceExists(sequence.ModuleKey))
            {
                return BadRequest("Sequence with this module key already exists.");
            }

	            if (sequence.Prefix != null)
	            {
	                sequence.Prefix = sequence.Prefix.Replace("-", "");
	            }

            _context.NumberingSequences.Add(sequence);
            await _context.SaveChangesAsync();

            return CreatedAtAction(nameof(GetSequences), new { id = sequence.ModuleKey }, sequence);
        }

	        [HttpPost("next/{key}")]
	        public async Task<ActionResult<string>> GetNext(string key)
	        {
	            // The transaction keeps the row lock from the next query until CommitAsync. An
	            // early return disposes it without a commit.
	            using var transaction = await _context.Database.BeginTransactionAsync();
	            // The key is passed as a SQL parameter by FromSqlInterpolated, not joined into the
	            // text.
	            var numbers = await _context.NumberingSequences.FromSqlInterpolated($"SELECT * FROM \"NumberingSequences\" WHERE \"ModuleKey\" = {key} FOR UPDATE").FirstOrDefaultAsync();
	            
	            if (numbers == null) 
	            {
	                // Default creation fallback with mapping
	                var defaults = new Dictionary<string, string> { 
	                    { "GL_TRANS", "TRN" }, { "GL_JOURNAL", "JNL" }, { "SALES_QUOTATION", "QUO" },
	                    { "SALES_ORDER", "ORD" }, { "SALES_INVOICE", "INV" }, { "SALES_CREDITNOTE", "CRN" },
	                    { "SALES_DEBITNOTE", "DBN" }, { "SALES_RECEIPT", "REC" }, { "SALES_RECEIPTS", "CBR" },
	                    { "PURCHASE_SUPPLIERQUOTATION", "RFQ" }, { "PURCHASE_PURCHASEORDER", "PO" },
	                    { "PURCHASE_SUPPLIERGRN", "GRN" }, { "PURCHASE_SUPPLIERINVOICE", "SINV" },
	                    { "PURCHASE_RETURNTOSUPPLIER", "SCN" }, { "PURCHASE_SUPPLIERDEBITNOTE", "SDN" },
	                    { "PURCHASE_SUPPLIERPAYMENT", "PAY" }
	                };

	                // For a known key, a row is created with numbering from 0 and padding 6, so
	                // the first reference for SALES_INVOICE is "INV000001".
	                if (defaults.TryGetValue(key, out var prefix))
	                {
	                    numbers = new NumberingSequence { ModuleKey = key, Prefix = prefix, LastNumber = 0, Padding = 6 };
	                    _context.NumberingSequences.Add(numbers);
	                }
	                else
	                {
		                    return NotFound("Numbering sequence not found.");
		                }
		            }

	            // The row is read with a lock held until the commit, so two calls for the same key
	            // run one after the other and cannot both commit the same LastNumber and issue the
	            // same reference.
	            numbers.LastNumber++;
	            // LastNumber 41 with Padding 6 and Prefix "INV" gives "INV000042". PadLeft never
	            // cuts digits, so 1234567 gives "INV1234567".
	            var refStr = $"{numbers.Prefix}{numbers.LastNumber.ToString().PadLeft(numbers.Padding, '0')}";

	            // The new LastNumber, and a new default row if one was added, are saved before the
	            // commit releases the lock.
	            await _context.SaveChangesAsync();
	            await transaction.CommitAsync();

	            return Ok(new { Reference = refStr });
	        }

	        /// <summary>
	        /// Runs synchronously and matches ModuleKey exactly.
	        /// </summary>
	        private bool SequenceExists(string key)
        {
            return _context.NumberingSequences.Any(e => e.ModuleKey == key);
        }
    }

}

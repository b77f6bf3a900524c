/*
 * Represents one line of a journal entry, posted to a required ledger account and optionally
 * tagged with VAT, a customer, a supplier, a VAT submission, a currency, a project and a cost
 * center. Debit and Credit are separate columns, and the class does not check that only one is set
 * or that the lines balance. AllocatedAmount and ForeignAllocatedAmount start at zero.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class JournalLine
    {
        /// <summary>
        /// The database generates this key on insert, so callers do not supply it for new lines.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid JournalLineId { get; set; }

        [Required]
        public Guid JournalId { get; set; }
        [ForeignKey("JournalId")]
        public JournalEntry Journal { get; set; } = null!;

        [Required]
        public Guid AccountId { get; set; }
        [ForeignKey("AccountId")]
        public ChartOfAccount Account { get; set; } = null!;

        public Guid? VatRateId { get; set; }
        [ForeignKey("VatRateId")]
        public VatRate? VatRate { get; set; }

        /// <summary>
        /// Stored separately from Debit and Credit and not computed from VatRate here.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal VatAmount { get; set; }

        [MaxLength(255)]
        public string Narration { get; set; } = string.Empty;

        [Column(TypeName = "decimal(18,2)")]
        public decimal Debit { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal Credit { get; set; }      

        [Column(TypeName = "decimal(18,2)")]
        public decimal AllocatedAmount { get; set; } = 0;

        public Guid? CustomerAccountId { get; set; }
        [ForeignKey("CustomerAccountId")]
        public CustomerAccount? Customer { get; set; }

        public Guid? SupplierAccountId { get; set; }
        [ForeignKey("SupplierAccountId")]
        public SupplierAccount? Supplier { get; set; }

        public Guid? VatSubmissionId { get; set; }
        [ForeignKey("VatSubmissionId")]
        public VatSubmission? VatSubmission { get; set; }

        public Guid? CurrencyId { get; set; }

        [ForeignKey("CurrencyId")]
        public Currency? Currency { get; set; }

        /// <summary>
        /// Six decimal places hold rates such as 18.254312 exactly. The default of 1 covers lines
        /// with no conversion, and nothing here derives ForeignAmount from Debit, Credit or this
        /// rate.
        /// </summary>
        [Column(TypeName = "decimal(18,6)")]
        public decimal ExchangeRate { get; set; } = 1m;

        [Column(TypeName = "decimal(18,2)")]
        public decimal ForeignAmount { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal ForeignAllocatedAmount { get; set; } = 0m;

        public bool IsFxAdjustment { get; set; } = false;

        public Guid? ProjectId { get; set; }
        [ForeignKey("ProjectId")]
        public Project? Project { get; set; }

        public Guid? CostCenterId { get; set; }
        [ForeignKey("CostCenterId")]
        public CostCenter? CostCenter { get; set; }
    }
}

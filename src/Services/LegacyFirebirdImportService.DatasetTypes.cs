/*
 * Holds fixed lookup tables and plain record types for a Firebird data import. Three
 * case-insensitive dictionaries turn legacy customer, supplier and general-ledger codes into
 * display names or target account codes. The Fb-prefixed classes carry master records, subledger
 * transaction headers, their detail lines, open items and GL rows, and FbDataset gathers all of
 * them into one in-memory snapshot. The remaining classes hold summary counts, planned per-party
 * lines and saved allocations keyed by Guid line ids. Every type here only stores values; none of
 * them computes or validates anything.
 */
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services;

public partial class LegacyFirebirdImportService
{
    /// <summary>
    /// Turns a legacy customer code into a display name. Lookups use ordinal comparison that
    /// ignores case, so "cash" and "Cash" find the same entry as "CASH", but surrounding whitespace
    /// is not trimmed and makes a lookup miss. Several codes share one name (CASH and GEN001 both
    /// give "Cash"), so the map cannot be reversed. The entries are set through the indexer, so a
    /// key written twice would keep its later value instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> KnownCustomerAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CASH"] = "Cash",
        ["GEN001"] = "Cash",
        ["ATO001"] = "Maple Inn",
        ["COB001"] = "Riverbend Farm",
        ["CRE001"] = "Paper Kite Studio",
        ["BLU001"] = "QXT",
        ["BRU002"] = "Northwind Trading",
        ["BRU003"] = "Northwind Power",
        ["LUB001"] = "Harbor House Lodgings",
        ["WIS001"] = "Elmstead",
        ["LIF001"] = "Careline Region One",
        ["LIF002"] = "Careline Refuge",
        ["LIF003"] = "Careline Central",
        ["CIL001"] = "Alder Advisory",
        ["CER001"] = "Summit Holdings Corp",
        ["LEG001"] = "Summit Holdings Corp",
        ["PAT001"] = "Doe A",
        ["SAB001"] = "Pinecrest Haulage",
        ["SGC001"] = "Bluewater Transport",
        ["TER001"] = "Stonebridge Shipping",
        ["TER002"] = "Stonebridge Quarrying",
        ["NWB001"] = "Eastfield Haulers",
        ["BEN001"] = "Crossroads Fuel Stop",
        ["VER001"] = "Route 7 Movers",
        ["DEO001"] = "John Doe",
        ["AFR001"] = "Greenfield Fuel Supply",
        ["AFR002"] = "Watchtower Security",
        ["AFR003"] = "Rentwise Hire",
        ["SLT001"] = "Kestrel Freight",
        ["SLT002"] = "Kestrel Fleet",
        ["REN002"] = "Ironside Vehicle Works",
        ["REN003"] = "Oakline Haulage",
        ["REN004"] = "Oakline Haulage National",
        ["TLV001"] = "Smith RW",
        ["MRT001"] = "Falcon Fuels",
        ["MAT001"] = "Vector Haulage",
        ["LOX001"] = "Cobalt Systems",
        ["VLO001"] = "Meadowvale Estates",
        ["JAB001"] = "Granite Equipment Rental",
        ["TOO001"] = "Sparkclean Services",
        ["BEK001"] = "Brown B",
        ["VEN001"] = "Jones C",
        ["VEN002"] = "Jones D",
        ["ROO001"] = "Taylor E",
        ["ROO002"] = "Taylor H",
        ["HUM001"] = "Clark M",
        ["EST001"] = "Walker N",
        ["DEW001"] = "Green P",
        ["HOL001"] = "White TW",
        ["SFB001"] = "Cornerstone Concrete",
        ["SFB002"] = "CCX",
        ["I-GTB001"] = "Jane Roe",
        ["XSI001"] = "Brightview Tech",
        ["JBM001"] = "Heron Fuels",
        ["TMS001"] = "Apex Support"
    };

    /// <summary>
    /// Uses the same shape and case rule as the customer table, but for supplier codes. The two
    /// tables are separate dictionaries, so a code such as AFR001 resolves to a different name here
    /// than in the customer table, and the table a caller picks decides which meaning it gets.
    /// </summary>
    private static readonly Dictionary<string, string> KnownSupplierAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FFM001"] = "Fleet and Diesel Management Services",
        ["ICT001"] = "ICTGlobe Management (Pty) Ltd",
        ["SCO001"] = "Scoop Distributors (PTY) LTD",
        ["DEV001"] = "Developnet (Pty) Limited",
        ["VOX001"] = "Vox Telecommunications (Pty) Ltd t/a Vox Telecom",
        ["BMS001"] = "BMS Tax Consultants (PTY) LTD",
        ["SUM001"] = "Talnomex Installations Services (PTY) LTD",
        ["DAT001"] = "Datakeepers",
        ["MIR001"] = "Miro A division of Hudaco  Trading (PTY) LTD",
        ["MAS001"] = "Masterfuel Software and Support (Pty) Ltd",
        ["AFR001"] = "Afriguard (Pty) Limited",
        ["MUS001"] = "Mustek Limited",
        ["WIN001"] = "Winsms",
        ["SAG001"] = "Sage South Africa",
        ["BOS001"] = "Boshoff Computer Solutions (PTY) LTD",
        ["STO001"] = "Storagge Lockers",
        ["REC001"] = "Rectron",
        ["SYN001"] = "Syntech",
        ["PAR001"] = "Part Serve Channel Support",
        ["CRE002"] = "Creative FX"
    };

    /// <summary>
    /// Maps a legacy GL code to a target account code, with many keys folding into one target. For
    /// example, VATOUT and VATEX both yield "2150", and every code from LOA001 to LOA010 yields
    /// "2130". Targets are strings and not all of them are numeric: BANK yields "BNK002", so a
    /// result must not be parsed as a number. Keys that contain spaces or slashes, such as "BANK -
    /// L" or "9500/000", must match exactly apart from letter case, so one extra or missing space
    /// misses the entry.
    /// </summary>
    private static readonly Dictionary<string, string> KnownGlAccountMappings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DEBCNTRL"] = "1230",
        ["CRECNTRL"] = "2100",
        ["VATOUT"] = "2150",
        ["VATIN"] = "2151",
        ["VATEX"] = "2150",
        ["9500/000"] = "2152",
        ["9510/000"] = "2152",
        ["SARS001"] = "2152",
        ["4800/000"] = "2152",
        ["OPENBAL"] = "3999",
        ["PROFLOSS"] = "3100",
        ["5200/000"] = "3100",
        ["5100/000"] = "3100",
        ["5400/000"] = "3100",
        ["PETCASH"] = "1220",
        ["CASHCNTRL"] = "1220",
        ["BANK"] = "BNK002",
        ["BANK3"] = "BNK003",
        ["BANKCC"] = "BNK004",
        ["BANKD"] = "BNK004",
        ["BANK2"] = "BNK005",
        ["BANK C"] = "BNK006",
        ["BANK - L"] = "BNK007",
        ["58889"] = "2300",
        ["58889ASS"] = "1301",
        ["14687"] = "2301",
        ["6204/010"] = "1301",
        ["88805"] = "2302",
        ["85388"] = "1301",
        ["85388ASS"] = "1301",
        ["6203/010"] = "1301",
        ["81989"] = "2300",
        ["81989ASS"] = "1301",
        ["83122"] = "2303",
        ["35432"] = "2304",
        ["6000/010"] = "1302",
        ["6000/020"] = "1310",
        ["6100/000"] = "1300",
        ["6100/001"] = "1310",
        ["6201/020"] = "1310",
        ["6202/020"] = "1310",
        ["7700/000"] = "1250",
        ["5600/000"] = "2300",
        ["5600/001"] = "2300",
        ["PAYE001"] = "2110",
        ["UIF001"] = "2112",
        ["SDL001"] = "2114",
        ["LOA001"] = "2130",
        ["LOA002"] = "2130",
        ["LOA003"] = "2130",
        ["LOA004"] = "2130",
        ["LOA005"] = "2130",
        ["LOA006"] = "2130",
        ["LOA007"] = "2130",
        ["LOA008"] = "2130",
        ["LOA009"] = "2130",
        ["LOA010"] = "2130",
        ["MEM001"] = "2130",
        ["SOL001"] = "2303",
        ["SALECNTRL"] = "4100",
        ["SALENVAT"] = "4200",
        ["DISCREC"] = "4200",
        ["COM001"] = "4200",
        ["REF001"] = "4200",
        ["I-ADMIN"] = "4300",
        ["I-CLOUD"] = "4301",
        ["I-COU001"] = "4302",
        ["I-DIE001"] = "4303",
        ["I-FLE001"] = "4304",
        ["I-HAR001"] = "4305",
        ["I-HAR002"] = "4305",
        ["I-CCTV"] = "4305",
        ["I-SEC001"] = "4305",
        ["I-SOL001"] = "4305",
        ["I-SAN01"] = "4305",
        ["I-INTERNET"] = "4306",
        ["CON001"] = "4307",
        ["I-PRO"] = "4308",
        ["I-SOF001"] = "4309",
        ["I-SOF002"] = "4309",
        ["I-TRA001"] = "4310",
        ["I-TRA002"] = "4310",
        ["I-TRA003"] = "4311",
        ["I-VEC001"] = "4311",
        ["I-VEC002"] = "4311",
        ["I-FINES"] = "4311",
        ["FINES001"] = "4311",
        ["I-VOIP001"] = "4312",
        ["I-VPSH001"] = "4313",
        ["SAN002"] = "4314",
        ["LAB001"] = "4316",
        ["I-SMS001"] = "4317",
        ["INT001"] = "4318",
        ["INT002"] = "4318",
        ["DEBINT"] = "4318",
        ["HON001"] = "4401",
        ["HON002"] = "4402",
        ["I-REN001"] = "4403",
        ["EXPCNTRL"] = "5100",
        ["EXPNVAT"] = "5100",
        ["DISCGRAND"] = "5100",
        ["REV001"] = "5100",
        ["IMBALANCE"] = "5100",
        ["E-CLOUD"] = "5101",
        ["E-DIE001"] = "5102",
        ["E-DIE002"] = "5102",
        ["E-FLE001"] = "5102",
        ["E-HAR001"] = "5103",
        ["E-HAR002"] = "5103",
        ["E-CCTV"] = "5103",
        ["E-SOL001"] = "5103",
        ["E-SOL002"] = "5103",
        ["E-SAN001"] = "5103",
        ["E-INTERNET"] = "5104",
        ["E-SMS001"] = "5105",
        ["E-SOF001"] = "5106",
        ["E-SOF002"] = "5106",
        ["E-SOFT002"] = "5106",
        ["E-PRO"] = "5106",
        ["BANK T"] = "5106",
        ["E-TRA001"] = "5107",
        ["TRA001"] = "5107",
        ["E-VOIP001"] = "5108",
        ["E-VPSH001"] = "5109",
        ["E-VPSH002"] = "5109",
        ["LIV001"] = "5110",
        ["TRAVEL"] = "5111",
        ["TRAVEL2"] = "5111",
        ["E-COU001"] = "5111",
        ["E-COU002"] = "5111",
        ["ACC001"] = "6001",
        ["ACC002"] = "6001",
        ["ALA001"] = "6002",
        ["ALA002"] = "6002",
        ["BUI001"] = "6003",
        ["BUI002"] = "6003",
        ["BUI003"] = "6003",
        ["CAS001"] = "6004",
        ["CIP001"] = "6005",
        ["CON002"] = "6006",
        ["CON003"] = "6006",
        ["E-ADMIN"] = "6006",
        ["E-MED001"] = "6007",
        ["4500/000"] = "6007",
        ["E-MED002"] = "6008",
        ["E-VEC001"] = "6009",
        ["MAI001"] = "6009",
        ["E-FINES"] = "6009",
        ["FINES"] = "6009",
        ["MIDVAAL"] = "6011",
        ["ESKOM"] = "6012",
        ["EMF001"] = "6012",
        ["EMF002"] = "6012",
        ["ENTERTAINM"] = "6013",
        ["EXCESS"] = "6014",
        ["OFF001"] = "6015",
        ["OFF002"] = "6015",
        ["OFF003"] = "6015",
        ["KRU001"] = "6015",
        ["GIF001"] = "6015",
        ["TOO001"] = "6015",
        ["ASS001"] = "6015",
        ["ADV001"] = "6015",
        ["ADV002"] = "6015",
        ["E-PRI001"] = "6015",
        ["LEG001"] = "6016",
        ["TRA002"] = "6016",
        ["OLD001"] = "6017",
        ["PET001"] = "6018",
        ["BANK P"] = "6018",
        ["SAN001"] = "6019",
        ["STA001"] = "6020",
        ["STA002"] = "6020",
        ["TEL001"] = "6021",
        ["TOLL001"] = "6022",
        ["INTEREST"] = "6023",
        ["FIN CHARGE"] = "6023",
        ["3910/000"] = "6023",
        ["3920/000"] = "6023",
        ["EMP201"] = "6023",
        ["VEC001"] = "6027",
        ["VEC002"] = "6027",
        ["DON001"] = "6028",
        ["E-REN001"] = "6100",
        ["E-REN002"] = "6100",
        ["3450/000"] = "6200",
        ["BAN001"] = "6300",
        ["BAN002"] = "6300",
        ["KOSTE BANK"] = "6300",
        ["KOSTEBANK"] = "6300",
        ["SAL007"] = "6401",
        ["SAL001"] = "6402",
        ["SAL002"] = "6403",
        ["SAL010"] = "6404",
        ["SAL012"] = "6405",
        ["SAL011"] = "6406",
        ["SAL003"] = "6004",
        ["SAL004"] = "6004",
        ["SAL005"] = "6004",
        ["SAL006"] = "6004",
        ["SAL008"] = "6004",
        ["SAL009"] = "6004"
    };

    /// <summary>
    /// Holds one in-memory snapshot of a legacy data set. Master records sit in dictionaries keyed
    /// by code under case-insensitive comparison, so two codes that differ only in case collide:
    /// Add throws, and the indexer overwrites the earlier entry. Movements sit in lists that keep
    /// insertion order and accept duplicates. Debtors and creditors reuse the same transaction,
    /// detail and open-item types, so only the list an item sits in tells which side it belongs to.
    /// </summary>
    private class FbDataset
    {
        /// <summary>
        /// Every collection is getter-only and created along with the object, so none is ever null;
        /// callers fill them in place and cannot swap in a new one.
        /// </summary>
        public Dictionary<string, FbDebtorMaster> Debtors { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, FbCreditorMaster> Creditors { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, FbGlMaster> GlAccounts { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, FbCostCenterMaster> CostCenters { get; } = new(StringComparer.OrdinalIgnoreCase);

        public List<FbSubledgerTran> DebtorTrans { get; } = new();
        public List<FbSubledgerDetail> DebtorDetails { get; } = new();
        public List<FbOpenItem> DebtorOpenItems { get; } = new();

        public List<FbSubledgerTran> CreditorTrans { get; } = new();
        public List<FbSubledgerDetail> CreditorDetails { get; } = new();
        public List<FbOpenItem> CreditorOpenItems { get; } = new();

        public List<FbGlRow> GlRows { get; } = new();
    }

    /// <summary>
    /// Code and Name start as empty strings, while the optional text fields stay null when they
    /// have no value. CreditLimit is a decimal and defaults to 0.
    /// </summary>
    private class FbDebtorMaster
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? RegNo { get; set; }
        public string? VatNo { get; set; }
        public string? Address { get; set; }
        public string? Tel { get; set; }
        public decimal CreditLimit { get; set; }
    }

    /// <summary>
    /// Has the same fields as FbDebtorMaster but is a separate type, so creditor and debtor masters
    /// cannot be mixed up in FbDataset's dictionaries.
    /// </summary>
    private class FbCreditorMaster
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? RegNo { get; set; }
        public string? VatNo { get; set; }
        public string? Address { get; set; }
        public string? Tel { get; set; }
        public decimal CreditLimit { get; set; }
    }

    /// <summary>
    /// GlType is a plain int whose meaning is not fixed here; it defaults to 0 when it is never
    /// set.
    /// </summary>
    private class FbGlMaster
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public int GlType { get; set; }
    }

    /// <summary>
    /// Holds only a code and a description, both of which default to empty strings.
    /// </summary>
    private class FbCostCenterMaster
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Debit, Credit, Vat and Balance are independent decimals; nothing here ties Balance to Debit
    /// minus Credit. TranDate defaults to DateTime.MinValue, and Period and PeriodComp default to
    /// 0, when they are never assigned.
    /// </summary>
    private class FbSubledgerTran
    {
        public string TranNo { get; set; } = string.Empty;
        public string TranType { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public DateTime TranDate { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal Vat { get; set; }
        public decimal Balance { get; set; }
        public int Period { get; set; }
        public int PeriodComp { get; set; }
        public string? OrderNo { get; set; }
    }

    /// <summary>
    /// Shares TranNo with FbSubledgerTran, but nothing in either type checks that a matching header
    /// exists. NetAmount, VatAmount and TotalAmount are stored as given and are not derived from
    /// Qty times UnitPrice.
    /// </summary>
    private class FbSubledgerDetail
    {
        public int AutoNr { get; set; }
        public string TranNo { get; set; } = string.Empty;
        public string GlCode { get; set; } = string.Empty;
        public string? StockDesc { get; set; }
        public string? AddDesc { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal TotalAmount { get; set; }
    }

    /// <summary>
    /// Carries two transaction identities: its own TranNo, TranType and Period, and a second set in
    /// RefNo, RefType and RefPeriod. Date, Debit and Credit belong to the item itself.
    /// </summary>
    private class FbOpenItem
    {
        public string TranNo { get; set; } = string.Empty;
        public string TranType { get; set; } = string.Empty;
        public string RefNo { get; set; } = string.Empty;
        public string RefType { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public DateTime Date { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public int Period { get; set; }
        public int RefPeriod { get; set; }
    }

    /// <summary>
    /// RefAccount and CostCode may be null, while GlCode, TranType, TranNo and Desc default to
    /// empty strings. IsReconciled defaults to false and ReconPeriod to 0, so a row whose fields
    /// are never set reads as unreconciled.
    /// </summary>
    private class FbGlRow
    {
        public int AutoNr { get; set; }
        public string GlCode { get; set; } = string.Empty;
        public int Period { get; set; }
        public string TranType { get; set; } = string.Empty;
        public string TranNo { get; set; } = string.Empty;
        public DateTime TranDate { get; set; }
        public string Desc { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string? RefAccount { get; set; }
        public string? CostCode { get; set; }
        public bool IsReconciled { get; set; }
        public int ReconPeriod { get; set; }
    }

    /// <summary>
    /// RemovableReferences compares entries while ignoring case, so adding "ab1" after "AB1" keeps
    /// a single entry, and Count gives only distinct references. The counts start at 0 and the net
    /// amounts start at 0m.
    /// </summary>
    private class ExistingObSummary
    {
        public HashSet<string> RemovableReferences { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int CustomerObJournalCount { get; set; }
        public decimal CustomerObNetAmount { get; set; }
        public int SupplierObJournalCount { get; set; }
        public decimal SupplierObNetAmount { get; set; }
        public int PreservedBankObJournalCount { get; set; }
        public int PostImportAllocationsCount { get; set; }
    }

    /// <summary>
    /// NetBalance is its own property and nothing here recomputes it from Lines. For example, lines
    /// of 100 debit and 30 credit would net to 70 only if that value is stored in NetBalance. Lines
    /// can be set but defaults to an empty list, so enumerating a plan that was never filled yields
    /// nothing instead of throwing.
    /// </summary>
    private class PreImportPartyPlan
    {
        public string Code { get; set; } = string.Empty;
        public decimal NetBalance { get; set; }
        public List<PreImportLinePlan> Lines { get; set; } = new();
    }

    /// <summary>
    /// LegacyTranNo and Reference are separate strings, so a line can keep its source transaction
    /// number alongside whatever reference it is given. Debit and Credit are both held, and the
    /// type does not stop a line from carrying amounts in both.
    /// </summary>
    private class PreImportLinePlan
    {
        public DateTime Date { get; set; }
        public string LegacyTranNo { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    /// <summary>
    /// SurvivingLineId is a Guid line id, and SurvivingLineIsSource is a flag stored alongside it.
    /// Both account ids can be null, and the type itself does not require either of them to be set.
    /// DateAllocated defaults to DateTime.MinValue when it is never assigned.
    /// </summary>
    private class SavedPostImportAllocation
    {
        public string OriginalObReference { get; set; } = string.Empty;
        public Guid SurvivingLineId { get; set; }
        public bool SurvivingLineIsSource { get; set; }
        public Guid? CustomerAccountId { get; set; }
        public Guid? SupplierAccountId { get; set; }
        public decimal Amount { get; set; }
        public DateTime DateAllocated { get; set; }
    }
}

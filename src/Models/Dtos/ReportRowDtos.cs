namespace Talnomex.Backend.Models.Dtos;

// Rows named by SalesDtos.cs and ExtendedReportDtos.cs. Their members come with the reporting
// services that fill them (not yet in the build); the statement PDFs need only the containers.
public class AgeAnalysisRow { }
public class CustomerLedgerDto { }
public class SupplierLedgerDto { }
public class ProjectTransactionLineDto { }
public class ProjectPartyBreakdownDto { }
public class ProjectCommittedOrPipelineLineDto { }
public class ProjectComparativeColumnDto { }

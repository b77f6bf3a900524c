/*
 * Integration tests that drive the payroll, leave, SARS code, VIP import, ledger repair and purge
 * endpoints over HTTP against the shared AppServer fixture, then check the JSON, PDF and mail that
 * come back. Private helpers build the inputs: authenticated clients, synthetic PDFs laid out like
 * VIP reports, a minimal .xlsx and multipart uploads. A single JSON helper asserts the status
 * before parsing, so a failing call reports its body. Tests in one class share the fixture's
 * database, so each test uses its own employee codes. The fleet test sits in a second class, which
 * gets its own fixture instance and so its own ledger.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Talnomex.Backend.Tests;

// Jobs 57-63 and 68: payroll employees, payslips, leave, SARS codes, the VIP imports and the
// ledger repair / purge tools.
public class PayrollTests(AppServer app) : IClassFixture<AppServer>
{
    // Helpers

    /// <summary>A user with one tools permission; with no user-management endpoint, written into the database.</summary>
    internal static async Task<HttpClient> ToolsUserAsync(AppServer app, string permission = "Screen: System Tools - VIP Payroll Import (PDF & Excel)")
    {
        // The admin sign-in runs before the direct database write; its client is not used here.
        await app.AdminAsync();
        // A fresh address per call lets one test create several tools users without clashing.
        // LedgerRepairAndPurgeTools creates two of them.
        string email = $"tools-{Guid.NewGuid():N}@test.example";
        // The user is written straight into the database rather than through the API, with the
        // connection string taken from the fixture's database.
        await using (var conn = new NpgsqlConnection(AppServer.ConnectionString(app.Database)))
        {
            // The connection must be open before the command runs; the using block closes it
            // before the login request below.
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand("""
                WITH u AS (INSERT INTO "Users" ("UserId", "EmailAddress", "FullName", "PasswordHash", "IsSuspended")
                           VALUES (gen_random_uuid(), @email, 'Tools User', @hash, false) RETURNING "UserId")
                INSERT INTO "UserPermissions" ("UserId", "PermissionId")
                SELECT u."UserId", p."PermissionId" FROM u, "Permissions" p
                WHERE p."PermissionName" = @permission
                """, conn);
            // All three values go in as parameters, so the permission name is matched exactly as
            // given, including its spaces and brackets.
            cmd.Parameters.AddWithValue("email", email);
            cmd.Parameters.AddWithValue("permission", permission);
            // The stored value is a BCrypt hash of the same plain password that the login call
            // below sends, so the sign-in succeeds.
            cmd.Parameters.AddWithValue("hash", BCrypt.Net.BCrypt.HashPassword("Tools#12345"));
            // ExecuteNonQuery counts the rows of the final INSERT, which adds one row per
            // Permissions row with that name. A permission name that matches nothing gives 0 and
            // fails here, instead of showing up later as a 403.
            Assert.Equal(1, await cmd.ExecuteNonQueryAsync());
        }
        // It starts from an anonymous client and adds the bearer token, so every request from it
        // carries only this user's single permission.
        var client = app.Anonymous();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await app.LoginAsync(email, "Tools#12345"));
        return client;
    }

    /// <summary>
    /// The body is read as text before the status check, so a wrong status fails with the status
    /// and the server's message together. Only then is it parsed as JSON.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        // Reading the body as a string first lets the same text serve both the failure message and
        // the parse.
        var text = await response.Content.ReadAsStringAsync();
        // The default expectation is 200. Callers that create records pass Created instead.
        Assert.True(response.StatusCode == expected, $"{response.StatusCode}: {text}");
        // An empty or non-JSON body fails here, so this is only used for endpoints that return
        // JSON.
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Every employee made this way has a basic salary of 25000 and an employment date of
    /// 2024-03-01. Only the code and names vary, and a 201 is required before the new id is read.
    /// </summary>
    private static async Task<Guid> NewEmployeeAsync(HttpClient client, string code, string first, string last) =>
        (await PostAsync(client, "/api/PayrollEmployees", new { firstName = first, lastName = last, employeeCode = code, basicSalary = 25000, employmentDate = "2024-03-01" }, HttpStatusCode.Created))
            .Id("payrollEmployeeId");

    /// <summary>
    /// A GET that must return 200 with JSON.
    /// </summary>
    private static async Task<JsonElement> GetAsync(HttpClient client, string url) => await JsonAsync(await client.GetAsync(url));

    /// <summary>
    /// The body is serialised as JSON. The expected status defaults to 200, and create calls pass
    /// 201.
    /// </summary>
    private static async Task<JsonElement> PostAsync(HttpClient client, string url, object body, HttpStatusCode expected = HttpStatusCode.OK) =>
        await JsonAsync(await client.PostAsJsonAsync(url, body), expected);

    /// <summary>
    /// Tool names are appended to /api/SystemTools/. A null content posts an empty body, which the
    /// repair and purge tools take.
    /// </summary>
    private static async Task<JsonElement> ToolAsync(HttpClient client, string tool, HttpContent? content = null) =>
        await JsonAsync(await client.PostAsync("/api/SystemTools/" + tool, content));

    /// <summary>A one-page PDF, one text line per entry.</summary>
    private static byte[] Pdf(params string[] lines)
    {
        // The builder produces a single page, and all lines are written onto it.
        var builder = new PdfDocumentBuilder();
        // A landscape A4 page is used; its height bounds how many 15-point lines fit below the
        // first one.
        var page = builder.AddPage(PageSize.A4, isPortrait: false);
        // Helvetica is one of the Standard 14 fonts, so no font file is embedded, and PdfPig can
        // read the words back.
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // The first line sits 541.2 points up from the bottom. Each later line is 15 points lower,
        // so the third line is at 511.2.
        double y = 541.2;
        // Lines are written at x = 20 in 7-point text, one line per entry, in the order given.
        foreach (var line in lines) { page.AddText(line, 7, new PdfPoint(20, y), font); y -= 15; }
        return builder.Build();
    }

    /// <summary>A Sage VIP 12-month report (R534) for one employee with October and November figures.</summary>
    private static byte[] R534(string code, string name, string forDate, params string[] earnings) => Pdf([
        $"TALNOMEX TEST CO 12 MONTHS REPORT (R534) FOR {forDate}",
        $"{code} MRS {name} [N,2024/03/01 - 0000/00/00][HEAD OFFICE][M,1,N,AF,34]",
        "Salary 20000.00 20000.00 40000.00",
        "Travel Allow 2000.00 2000.00 4000.00",
        .. earnings,
        "*TOT:EARN* 22000.00 22000.00 44000.00",
        "Tax 3000.00 3000.00 6000.00",
        "U.I.F. 177.12 177.12 354.24",
        "Staff Loan 500.00 500.00 1000.00",
        "*TOT:DED* 3677.12 3677.12 7354.24",
        "*TOT:NET* 18322.88 18322.88 36645.76",
        "SDL 220.00 220.00 440.00",
        "*TOT:CC* 397.12 397.12 794.24",
        "*TAX:EARN* 20400.00 20400.00 40800.00"]);

    /// <summary>
    /// Checks for a 200 PDF response, then flattens it to plain text so the tests can search for
    /// phrases.
    /// </summary>
    private static async Task<string> PdfTextAsync(HttpResponseMessage response)
    {
        // The status is asserted first, so an error response fails here rather than inside the PDF
        // parser.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Only the media type is compared, so a charset or other parameter on the header does not
        // matter.
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        // The document is opened from the whole body held in memory and disposed when the method
        // returns.
        using var doc = PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
        // Words from every page are joined with single spaces, so a phrase such as "NETT PAY
        // 18,322.88" matches however the columns were placed.
        return string.Join(" ", doc.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    /// <summary>
    /// The body is returned whatever the status, which lets the tests match refusal messages from
    /// 4xx responses.
    /// </summary>
    private static async Task<string> TextAsync(Task<HttpResponseMessage> response) => await (await response).Content.ReadAsStringAsync();

    /// <summary>A user without the tool's permission, such as the admin, is refused.</summary>
    private static async Task DeniedAsync(HttpClient client, string tool, HttpContent? content = null) =>
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/SystemTools/" + tool, content)).StatusCode);

    /// <summary>
    /// Builds the multipart body that the import and preview tools read.
    /// </summary>
    private static MultipartFormDataContent Upload(string fileName, byte[] content, params (string Name, string Value)[] fields)
    {
        // The file is always sent under the form field "files", with the file name the tests later
        // see echoed in warnings and logs.
        var form = new MultipartFormDataContent { { new ByteArrayContent(content), "files", fileName } };
        // Each extra pair becomes a plain text form field, such as payFrequency or
        // createMonthlyPayslips.
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return form;
    }

    /// <summary>
    /// Imports an R534 report for one employee as a monthly payroll and returns only the "result"
    /// object of the reply.
    /// </summary>
    private static async Task<JsonElement> ImportVipAsync(HttpClient tools, string code, string name, string forDate = "2026/11/30", bool payslips = true) =>
        (await ToolAsync(tools, "import-vip-payroll-pdf",
            Upload("r534.pdf", R534(code, name, forDate), ("payFrequency", "Monthly"), ("createMonthlyPayslips", payslips.ToString())))).GetProperty("result");

    /// <summary>
    /// Looks up an employee by code in the full list. Single fails when none or more than one
    /// match. Records without an employeeCode property are passed over instead of throwing.
    /// </summary>
    private static async Task<JsonElement> EmployeeByCodeAsync(HttpClient client, string code) =>
        (await GetAsync(client, "/api/PayrollEmployees")).EnumerateArray().Single(e => e.TryGetProperty("employeeCode", out var c) && c.GetString() == code);

    [Fact]
    public async Task Employees_MasterData_HodSettings_BenefitsDeductionsAndLoans()
    {
        // The admin client sets up every record in this test; no tools permission is needed.
        var admin = await app.AdminAsync();
        // The first employee is made head of department for the second one below.
        var hod = await NewEmployeeAsync(admin, "E571", "Sipho", "Dlamini");
        var emp = await NewEmployeeAsync(admin, "E572", "Thandi", "Mokoena");

        // PATCH must return 200 with JSON. The employee is linked to the HOD created above.
        await JsonAsync(await admin.PatchAsJsonAsync($"/api/PayrollEmployees/{emp}/hod-settings", new { isHod = false, department = "Ops", hodPayrollEmployeeId = hod }));
        // Naming an employee as their own HOD is dropped.
        var self = await PostAsync(admin, $"/api/PayrollEmployees/{hod}/hod-settings", new { isHod = true, department = "Ops", hodPayrollEmployeeId = hod });
        // The reply leaves the property out altogether rather than sending null, so TryGetProperty
        // is the check.
        Assert.False(self.TryGetProperty("hodPayrollEmployeeId", out _));

        // Allowance at 80% taxable under SARS code 3701, which the SARS code test lists as Travel
        // Allowance.
        await PostAsync(admin, $"/api/PayrollEmployees/{emp}/add-benefit", new { benefitName = "Travel Allowance", amount = 2000, sarsCode = "3701", taxablePercentage = 80 });
        await PostAsync(admin, $"/api/PayrollEmployees/{emp}/add-deduction", new { deductionName = "Medical Aid", amount = 1500 });
        // The loan is granted in January 2026 with repayments of 1000 a month.
        var loan = await PostAsync(admin, $"/api/PayrollEmployees/{emp}/add-loan", new { loanReference = "CAR-1", principalAmount = 10000, monthlyRepayment = 1000, dateGranted = "2026-01-01", isActive = true });
        // A new loan's current balance starts at its principal: 10000 lent gives 10000 owed.
        Assert.Equal(10000m, loan.Dec("currentBalance"));

        // One GET returns the employee together with their benefits, deductions and loans.
        var e = await GetAsync(admin, $"/api/PayrollEmployees/{emp}");
        // All five values are compared as one tuple, so a failure shows every field at once.
        Assert.Equal(("Ops", hod, 2000m, "Medical Aid", "CAR-1"), (e.Str("department"), e.Id("hodPayrollEmployeeId"),
            e.GetProperty("benefits")[0].Dec("amount"), e.GetProperty("deductions")[0].Str("deductionName"), e.GetProperty("loans")[0].Str("loanReference")));

        // The whole record is replaced by PUT; its lists with it.
        var body = JsonNode.Parse(e.GetRawText())!;
        // The body starts as the exact JSON from the GET, so fields left untouched are sent back
        // unchanged.
        body["jobTitle"] = "Driver";
        // Only the first benefit's amount changes, from 2000 to 2500.
        body["benefits"]![0]!["amount"] = 2500;
        // Sending an empty array is what removes the Medical Aid deduction.
        body["deductions"] = new JsonArray();
        // PUT returns 204 with no body, so the status is checked directly instead of through
        // JsonAsync.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/PayrollEmployees/{emp}", body)).StatusCode);
        // Fetched again to see what the PUT stored.
        e = await GetAsync(admin, $"/api/PayrollEmployees/{emp}");
        // The benefit holds 2500, the deductions are gone, and the loan sent back as it was is
        // still the only one.
        Assert.Equal(("Driver", 2500m, 0, 1), (e.Str("jobTitle"), e.GetProperty("benefits")[0].Dec("amount"), e.GetProperty("deductions").GetArrayLength(), e.GetProperty("loans").GetArrayLength()));
    }

    [Fact]
    public async Task Payslips_FromVipImport_ListLatestPdfEmail_AndDraft()
    {
        // The admin reads and sends payslips; only the import needs the tools user.
        var admin = await app.AdminAsync();
        // The import makes payslips for October and November from the two month columns of the
        // R534 report.
        await ImportVipAsync(await ToolsUserAsync(app), "E581", "LERATO NKOSI");
        // The employee exists only through the import, so it is found by code.
        var emp = await EmployeeByCodeAsync(admin, "E581");
        var id = emp.Id("payrollEmployeeId");
        // The loan reference matches the report's "Staff Loan" deduction line.
        await PostAsync(admin, $"/api/PayrollEmployees/{id}/add-loan", new { loanReference = "Staff Loan", principalAmount = 5000, monthlyRepayment = 500, dateGranted = "2026-01-01", isActive = true });

        // The full list holds payslips from every test in the class, so it is filtered to this
        // employee.
        var slips = (await GetAsync(admin, "/api/PayrollEmployees/payslips/all")).EnumerateArray()
            .Where(p => p.Id("payrollEmployeeId") == id).ToList();
        // Newest first: November comes before October.
        Assert.Equal(new[] { "November 2026 Monthly", "October 2026 Monthly" }, slips.Select(p => p.GetProperty("period").Str("periodName")));
        // Both months show the report's monthly *TOT:NET* figure of 18322.88.
        Assert.All(slips, p => Assert.Equal(18322.88m, p.Dec("netPay")));
        // The latest payslip is the one listed first.
        var slipId = (await GetAsync(admin, $"/api/PayrollEmployees/{id}/latest-payslip")).Id("payslipId");
        Assert.Equal(slips[0].Id("payslipId"), slipId);

        // The PDF is read back as text, so the amounts can be checked as they are printed.
        var text = await PdfTextAsync(await admin.GetAsync($"/api/PayrollEmployees/payslips/{slipId}/pdf"));
        // Amounts print with thousands separators. Total Earnings of 22,000.00 is the salary of
        // 20,000.00 plus the travel allowance of 2,000.00.
        Assert.All(new[] { "Basic Amount 20,000.00", "Travel Allowance 2,000.00", "Total Earnings 22,000.00", "Staff Loan Repayment 5,500.00 500.00", "NETT PAY 18,322.88" }, s => Assert.Contains(s, text));

        // No address yet: refused. Then the address is captured and the payslip goes out.
        Assert.Equal("Employee email address is not configured.", await TextAsync(admin.PostAsync($"/api/PayrollEmployees/payslips/{slipId}/email", null)));
        // The body is the employee JSON read before the loan was added, with only the email
        // changed.
        var body = JsonNode.Parse(emp.GetRawText())!;
        // A unique address lets the single matching message be picked out of the shared mail
        // folder.
        string address = $"e581-{Guid.NewGuid():N}@test.example";
        body["emailAddress"] = address;
        // The PUT must return 204 before the email is tried again.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/PayrollEmployees/{id}", body)).StatusCode);
        // The second send must now succeed with a JSON reply.
        await JsonAsync(await admin.PostAsync($"/api/PayrollEmployees/payslips/{slipId}/email", null));
        // Delivered mail is read from the maildir "new" folder under the run directory. Single
        // requires exactly one message to this address.
        var mail = Directory.GetFiles(Path.Combine(AppServer.RunDirectory, "maildir", "new")).Select(File.ReadAllText).Single(m => m.Contains(address));
        // The subject and attachment name carry the month and year of the November 2026 payslip.
        Assert.True(mail.Contains("Subject: Payslip for 11/2026") && mail.Contains("filename=Payslip_11_2026.pdf"));

        // A basic salary of 0 is refused with a message rather than producing a PDF.
        Assert.Contains("Capture at least Basic Salary", await TextAsync(admin.PostAsJsonAsync("/api/PayrollEmployees/draft-payslip", new { firstName = "Draft", basicSalary = 0 })));
        // A draft needs no stored employee: the whole record travels in the request, and a PDF
        // comes back.
        text = await PdfTextAsync(await admin.PostAsJsonAsync("/api/PayrollEmployees/draft-payslip", new
        {
            firstName = "Draft", lastName = "Person", basicSalary = 30000, frequency = "Monthly", employmentDate = "2026-01-01",
            benefits = new[] { new { benefitName = "Travel Allowance", amount = 3000, sarsCode = "3701", type = "Allowance", taxablePercentage = 80 } },
        }));
        // 30,000 basic plus the 3,000 allowance gives Total Earnings of 33,000.00. The text is
        // passed as the failure message.
        Assert.True(text.Contains("DRAFT PAYSLIP") && text.Contains("Total Earnings 33,000.00"), text);

        // Opening balances that the payslips already hold add no opening medical credits either.
        text = await PdfTextAsync(await admin.PostAsJsonAsync("/api/PayrollEmployees/draft-payslip", new { payrollEmployeeId = id, firstName = "Lerato", basicSalary = 20000, openingBalanceUIF = 354.24, openingBalanceMedicalCredits = 728 }));
        // This draft is tied to the imported employee, whose two payslips already hold UIF of
        // 177.12 each, 354.24 in total, which is the opening UIF sent. The 728 of medical credits
        // therefore shows as 0.00.
        Assert.Contains("Medical Tax Credits 0.00", text);

        // A weekly employee repays a monthly loan instalment of 520 at 120 a week.
        text = await PdfTextAsync(await admin.PostAsJsonAsync("/api/PayrollEmployees/draft-payslip", new { firstName = "Week", basicSalary = 5000, frequency = "Weekly",
            loans = new[] { new { loanReference = "CAR-1", currentBalance = 5000, monthlyRepayment = 520, isActive = true } } }));
        // The weekly figure of 120 equals 520 × 12 ÷ 52. The 5,000.00 printed before it is the
        // balance sent.
        Assert.Contains("Loan Repayment: CAR-1 5,000.00 120.00", text);

        // A pending leave request is not taken yet, so the draft's leave balance stays as it was.
        var draft = new { payrollEmployeeId = id, firstName = "Lerato", basicSalary = 20000 };
        // Takes the word after "Annual Leave " in the printed draft, which is the leave balance.
        string leave = (await PdfTextAsync(await admin.PostAsJsonAsync("/api/PayrollEmployees/draft-payslip", draft))).Split("Annual Leave ")[1].Split(' ')[0];
        // The request is created as Pending, for two December 2026 days.
        await PostAsync(admin, "/api/Leave", new { payrollEmployeeId = id, startDate = "2026-12-07", endDate = "2026-12-08", leaveType = "Annual", status = "Pending" }, HttpStatusCode.Created);
        // The balance printed after the pending request matches the one printed before it.
        Assert.Contains("Annual Leave " + leave, await PdfTextAsync(await admin.PostAsJsonAsync("/api/PayrollEmployees/draft-payslip", draft)));
    }

    [Fact]
    public async Task Leave_WorkingDaysSkipHolidays_StatusHistoryAndReportPdfs()
    {
        // Leave is recorded and reported through the admin client.
        var admin = await app.AdminAsync();
        // A fresh employee, so its pending and taken counts start at zero.
        var emp = await NewEmployeeAsync(admin, "E591", "Anna", "Leaver");

        // The Monday-to-Friday week around Day of Reconciliation (16 Dec) in a year where it is a weekday.
        int year = Enumerable.Range(DateTime.Now.Year - 1, 4).First(y => new DateTime(y, 12, 16).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday));
        // The year is the first of last year through two years ahead in which 16 December is a
        // weekday. Four consecutive years always include one.
        var holiday = new DateTime(year, 12, 16);
        // (DayOfWeek + 6) % 7 is the number of days since Monday: Wednesday (3) gives 2 and Monday
        // (1) gives 0. Subtracting it lands on the Monday of that week.
        var monday = holiday.AddDays(-(((int)holiday.DayOfWeek + 6) % 7));
        // Start and end run from Monday to Friday and are formatted as yyyy-MM-dd for the query
        // string.
        string start = monday.ToString("yyyy-MM-dd"), end = monday.AddDays(4).ToString("yyyy-MM-dd");
        // Five weekdays less the public holiday give 4.
        Assert.Equal(4m, (await GetAsync(admin, $"/api/Leave/calculate-days?start={start}&end={end}")).GetDecimal());
        // A request ending before it starts counts no days.
        Assert.Equal(0m, (await GetAsync(admin, $"/api/Leave/calculate-days?start={end}&end={start}")).GetDecimal());

        // The request covers the same Monday-to-Friday week and starts as Pending.
        var leaveId = (await PostAsync(admin, "/api/Leave", new { payrollEmployeeId = emp, startDate = start, endDate = end, leaveType = "Annual", status = "Pending" }, HttpStatusCode.Created)).Id("leaveId");
        // A pending request counts toward pendingLeaveDays.
        Assert.Equal(4m, (await GetAsync(admin, $"/api/PayrollEmployees/{emp}")).Dec("pendingLeaveDays"));

        // The status change returns the updated record, including the manager's comment.
        Assert.Equal("Enjoy", (await JsonAsync(await admin.PutAsJsonAsync($"/api/Leave/{leaveId}/status", new { status = "Approved", managerComment = "Enjoy" }))).Str("managerComment"));
        // After approval, the same 4 days count as taken.
        Assert.Equal(4m, (await GetAsync(admin, $"/api/PayrollEmployees/{emp}")).Dec("takenLeaveToDate"));

        // The employee's leave history PDF.
        var history = await PdfTextAsync(await admin.GetAsync($"/api/Leave/employee/{emp}/pdf"));
        // Dates print as dd/MM/yyyy and days with two decimals, followed by the status.
        Assert.Contains($"Annual {monday:dd/MM/yyyy} {monday.AddDays(4):dd/MM/yyyy} 4.00 Approved", history);
        // The December report covers the year chosen above and lists the employee by name with the
        // leave type.
        Assert.Contains("Anna Leaver Annual", await PdfTextAsync(await admin.GetAsync($"/api/Leave/report/pdf?start={year}-12-01&end={year}-12-31")));

        // DELETE returns 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/Leave/{leaveId}")).StatusCode);
        // No leave records remain for the employee.
        Assert.Equal(0, (await GetAsync(admin, $"/api/Leave/employee/{emp}")).GetArrayLength());
    }

    [Fact]
    public async Task SarsCodes_ListTheIrp5Codes_ToSignedInUsersOnly()
    {
        // A client with no token is refused with 401, not 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Anonymous().GetAsync("/api/SarsCodes")).StatusCode);
        // The codes are keyed by sarsCode. ToDictionary throws if any code appears twice.
        var codes = (await GetAsync(await app.AdminAsync(), "/api/SarsCodes")).EnumerateArray().ToDictionary(c => c.Str("sarsCode")!);
        // Checks the descriptions of two codes that the payroll tests rely on.
        Assert.Equal(("Income (Taxable)", "Travel Allowance"), (codes["3601"].Str("description"), codes["3701"].Str("description")));
    }

    [Fact]
    public async Task VipPayrollPdf_PreviewImport_AndFixDoubledYtd()
    {
        // The admin lacks the VIP import permission; this client is used only for reads.
        var admin = await app.AdminAsync();
        // The admin has no permission for the tool and gets 403 before any parsing.
        await DeniedAsync(admin, "preview-vip-payroll-pdf", Upload("r534.pdf", R534("E611", "MARY SMITH", "2026/11/30")));

        // The tools user holds the default VIP payroll import permission.
        var tools = await ToolsUserAsync(app);
        // The preview parses the report without storing anything.
        var preview = await ToolAsync(tools, "preview-vip-payroll-pdf",
            Upload("r534.pdf", R534("E611", "MARY SMITH", "2026/11/30"), ("payFrequency", "Monthly")));
        // Only the first row is read; the report holds a single employee.
        var row = preview.GetProperty("employees")[0];
        // The name is split into first and last name. The basic salary is the monthly Salary
        // figure, while gross, PAYE and net are the third, total column of the *TOT:EARN*, Tax and
        // *TOT:NET* lines.
        Assert.Equal(("MARY", "SMITH", 20000m, 44000m, 6000m, 36645.76m), (row.Str("firstName"), row.Str("lastName"), row.Dec("basicSalary"), row.Dec("grossEarnings"), row.Dec("paye"), row.Dec("netPay")));
        // A file that is not a PDF is reported and skipped.
        var notPdf = await ToolAsync(tools, "preview-vip-payroll-pdf", Upload("notes.pdf", Encoding.UTF8.GetBytes("not a pdf")));
        // The bad file is reported in the logs by name, and the call still returns 200.
        Assert.Contains(notPdf.Logs(), l => l!.StartsWith("Error parsing PDF file 'notes.pdf'"));

        // The same report, now imported with monthly payslips.
        var import = await ImportVipAsync(tools, "E611", "MARY SMITH");
        // One employee is created, with two payslips: October and November.
        Assert.Equal((1, 2), (import.Int("employeesCreated"), import.Int("payslipsCreatedOrUpdated")));
        // The report's "Travel Allow" line becomes a benefit named Travel Allowance.
        Assert.Equal("Travel Allowance", (await EmployeeByCodeAsync(admin, "E611")).GetProperty("benefits")[0].Str("benefitName"));

        // The prior year's report loaded later as opening balances doubles the year-to-date figures...
        Assert.Equal(1, (await ImportVipAsync(tools, "E611", "MARY SMITH", "2025/11/30", payslips: false)).Int("employeesUpdated"));
        // 40800 is the total column of the *TAX:EARN* line, now held as an opening balance.
        Assert.Equal(40800m, (await EmployeeByCodeAsync(admin, "E611")).Dec("openingBalanceTaxableEarnings"));
        // ... which the repair clears while keeping the payslips.
        var fix = await ToolAsync(tools, "fix-vip-ytd-balances");
        // The log names the employee and the number of payslips kept.
        Assert.Contains(fix.Logs(), l => l!.Contains("[Fixed] E611 - MARY SMITH") && l.Contains("retained 2 processed payslip(s)"));
        var emp = await EmployeeByCodeAsync(admin, "E611");
        // The opening balance is back to 0, and both payslips still count toward the year to date.
        Assert.Equal((0m, 2), (emp.Dec("openingBalanceTaxableEarnings"), emp.Int("ytdPayslipCount")));
        // Opening balances of earlier months, which the payslips do not hold, are kept.
        await ImportVipAsync(tools, "E614", "KATE OPEN");
        // A second employee, whose opening balances are set by hand below.
        var kept = await EmployeeByCodeAsync(admin, "E614");
        var keptBody = JsonNode.Parse(kept.GetRawText())!;
        // These figures exceed anything the two imported payslips hold, so the repair keeps them.
        keptBody["openingBalanceTaxableEarnings"] = 140000; keptBody["openingBalanceTaxPaid"] = 21000; keptBody["openingBalanceUIF"] = 1239.84;
        // The PUT must succeed before the repair runs.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/PayrollEmployees/{kept.Id("payrollEmployeeId")}", keptBody)).StatusCode);
        await ToolAsync(tools, "fix-vip-ytd-balances");
        // The manual opening balance survives the repair.
        Assert.Equal(140000m, (await EmployeeByCodeAsync(admin, "E614")).Dec("openingBalanceTaxableEarnings"));

        // Two weekly pay runs in one month are both kept by the repair.
        await ToolAsync(tools, "import-vip-payroll-pdf", Upload("r534.pdf", R534("E612", "JOHN WEEK", "2026/11/30"), ("payFrequency", "Weekly"), ("createMonthlyPayslips", "True")));
        // The October weekly period is moved to 23–29 November, so both weekly payslips fall in
        // November before the repair runs.
        await app.ScalarAsync("UPDATE \"PayrollPeriods\" SET \"StartDate\" = '2026-11-23', \"EndDate\" = '2026-11-29' WHERE \"PeriodName\" = 'October 2026 Weekly'");
        // The repair runs over every employee, including the weekly one.
        await ToolAsync(tools, "fix-vip-ytd-balances");
        var weekly = (await EmployeeByCodeAsync(admin, "E612")).Id("payrollEmployeeId");
        // Both weekly payslips remain.
        Assert.Equal(2, (await GetAsync(admin, "/api/PayrollEmployees/payslips/all")).EnumerateArray().Count(p => p.Id("payrollEmployeeId") == weekly));

        // A recurring allowance is kept once, however often the report is imported.
        for (int i = 0; i < 2; i++)
            await ToolAsync(tools, "import-vip-payroll-pdf", Upload("r534.pdf", R534("E613", "ANN ALLOW", "2026/11/30", "Cell Allow 300.00 300.00 600.00"), ("payFrequency", "Monthly"), ("createMonthlyPayslips", "False")));
        // After two imports there are exactly two benefits. Sorting makes the comparison
        // independent of their stored order.
        Assert.Equal(new[] { "Cell Allow", "Travel Allowance" }, (await EmployeeByCodeAsync(admin, "E613")).GetProperty("benefits").EnumerateArray().Select(b => b.Str("benefitName")).Order());
    }

    /// <summary>A minimal .xlsx: a zip holding one worksheet of inline strings.</summary>
    private static byte[] Xlsx(params string[][] rows)
    {
        // The stream outlives the archive below, so its bytes can be read after the zip is closed.
        using var ms = new MemoryStream();
        // leaveOpen is true so that disposing the archive, which writes the zip directory, leaves
        // the stream usable for ToArray.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // The worksheet uses the SpreadsheetML main namespace. Cells are inline strings, so no
            // shared-strings part is needed.
            var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            foreach (var r in rows)
                sheet.Append("<row>").Append(string.Concat(r.Select(c => $"<c t=\"inlineStr\"><is><t>{System.Security.SecurityElement.Escape(c)}</t></is></c>"))).Append("</row>");
            // Only the sheet part is written; the archive holds no other entries.
            using var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
            // The closing tags are appended as the text is written; disposing the writer flushes
            // it into the entry.
            writer.Write(sheet.Append("</sheetData></worksheet>"));
        }
        // By this point the archive has been disposed, so the bytes form a complete zip.
        return ms.ToArray();
    }

    [Fact]
    public async Task VipEmployeeExcel_PreviewAndImport()
    {
        // The admin checks the refusal and reads employees back.
        var admin = await app.AdminAsync();
        // The tools user holds the default VIP import permission, which the Excel tools also
        // accept.
        var tools = await ToolsUserAsync(app);
        // A header row and one employee. The columns are matched by header text, as the later
        // three-column sheet shows.
        var xlsx = Xlsx(
            ["Company", "Pay No", "Surname", "First Name", "Initials", "ID Number", "Tax Number", "Date Engaged", "Job Title", "Bank Name", "Bank Acc No", "Branch Code", "Annual Leave", "E-Mail"],
            ["1", "E621", "Botha", "Pieter", "P", "8001015009087", "0123456789", "2021/02/01", "Mechanic", "FNB", "62012345678", "250655", "18", "pieter@test.example"]);

        // The admin is refused the Excel import.
        await DeniedAsync(admin, "import-vip-employee-excel", Upload("emps.xlsx", xlsx));
        // A file that is not a workbook comes back as a warning naming the file, not as an error
        // status.
        var wrong = await ToolAsync(tools, "preview-vip-employee-excel", Upload("emps.xlsx", Encoding.UTF8.GetBytes("not a workbook")));
        Assert.StartsWith("Error reading 'emps.xlsx'", wrong.GetProperty("warnings")[0].GetString());

        // The preview reports what the import would do, without storing anything.
        var preview = await ToolAsync(tools, "preview-vip-employee-excel", Upload("emps.xlsx", xlsx));
        var item = preview.GetProperty("employees")[0];
        // There are no gender or birth-date columns, yet the preview gives Male and 1 January 1980
        // for this row.
        Assert.Equal(("Create", "Male", "1980-01-01T00:00:00"), (item.Str("action"), item.Str("gender"), item.Str("birthDate")));

        // The import creates the single employee.
        Assert.Equal(1, (await ToolAsync(tools, "import-vip-employee-excel", Upload("emps.xlsx", xlsx))).GetProperty("result").Int("employeesCreated"));
        var emp = await EmployeeByCodeAsync(admin, "E621");
        // The Surname and First Name columns map to lastName and firstName.
        Assert.Equal(("Pieter", "Botha", "8001015009087", "0123456789"), (emp.Str("firstName"), emp.Str("lastName"), emp.Str("sA_ID"), emp.Str("taxNumber")));
        // The Date Engaged value 2021/02/01 is stored as a date, and Annual Leave as the
        // entitlement.
        Assert.Equal((18, "Mechanic", "62012345678", "2021-02-01T00:00:00"), (emp.Int("annualLeaveEntitlement"), emp.Str("jobTitle"), emp.Str("accountNumber"), emp.Str("employmentDate")));

        // A later bi-weekly sheet without those columns keeps the stored values and creates fortnightly employees.
        var body = JsonNode.Parse(emp.GetRawText())!;
        (body["taxStatus"], body["directivePercentage"], body["standardDailyHours"], body["paymentMethod"]) = ("Directive", 25, 9, "Cash");
        // Values the sheets never carry are set by PUT, so the next import can be seen to leave
        // them alone.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/PayrollEmployees/{emp.Id("payrollEmployeeId")}", body)).StatusCode);
        // The file name contains "biweekly", and the sheet has only code and name columns. E621
        // already exists, while E622 is new.
        await ToolAsync(tools, "import-vip-employee-excel", Upload("emps-biweekly.xlsx", Xlsx(["Pay No", "Surname", "First Name"], ["E621", "Botha", "Pieter"], ["E622", "Nel", "Anna"])));
        emp = await EmployeeByCodeAsync(admin, "E621");
        // E621 keeps its leave entitlement and its PUT values, and the new E622 gets the
        // Fortnightly frequency.
        Assert.Equal((18, "Directive", 9m, "Cash", "Fortnightly"), (emp.Int("annualLeaveEntitlement"), emp.Str("taxStatus"), emp.Dec("standardDailyHours"), emp.Str("paymentMethod"), (await EmployeeByCodeAsync(admin, "E622")).Str("frequency")));
    }

    [Fact]
    public async Task VipLeavePdf_PreviewAndImport_UpdatesOnlyKnownEmployees()
    {
        // The admin creates the one employee the report should match.
        var admin = await app.AdminAsync();
        // The tools user holds the default VIP import permission, which the leave tools also
        // accept.
        var tools = await ToolsUserAsync(app);
        // Only E631 exists; E639 in the report does not.
        var emp = await NewEmployeeAsync(admin, "E631", "Lindiwe", "Zulu");
        // The Sick row has no code and follows the E631 Annual row. The TOTALS row follows the
        // employee rows.
        var pdf = Pdf(
            "REP 74 LEAVE DAYS REPORT",
            "1 - TALNOMEX TEST CO for Group ALL",
            "FOR PERIOD ENDING 2026/11/30",
            "OPS HO E631 ZULU L Annual 15.00 4.00 10.00 1.25 1.00 12.50",
            "Sick 30.00 2.00 28.00 0.00 1.00 27.00",
            "OPS HO E639 NOBODY X Annual 15.00 0.00 5.00 1.25 0.00 6.25",
            "TOTALS 45.00 6.00 43.00 2.50 2.00 45.75");

        // The admin is refused the leave preview.
        await DeniedAsync(admin, "preview-vip-leave-pdf", Upload("leave.pdf", pdf));
        // Unlike the payroll preview, a bad file here gives an error message instead of a log
        // entry.
        Assert.Contains("Error previewing VIP Leave PDF file(s)", await TextAsync(tools.PostAsync("/api/SystemTools/preview-vip-leave-pdf", Upload("leave.pdf", Encoding.UTF8.GetBytes("not a pdf")))));

        // The preview, like the import, reads the same PDF.
        var preview = await ToolAsync(tools, "preview-vip-leave-pdf", Upload("leave.pdf", pdf));
        // Rows are keyed by employee code.
        var rows = preview.GetProperty("employees").EnumerateArray().ToDictionary(e => e.Str("employeeCode")!);
        // E631 is matched to the stored employee. The new annual balance of 12.5 is the last
        // figure of its Annual row.
        Assert.Equal(("Update", emp, 12.5m), (rows["E631"].Str("action"), rows["E631"].Id("existingEmployeeId"), rows["E631"].Dec("effectiveNewAnnualBalance")));
        // The unknown code is skipped, with a reason.
        Assert.Equal(("Skip", "Employee not found on the system"), (rows["E639"].Str("action"), rows["E639"].Str("skipReason")));

        // Only the "result" object of the reply is read.
        var result = (await ToolAsync(tools, "import-vip-leave-pdf", Upload("leave.pdf", pdf))).GetProperty("result");
        // One employee is updated and one is skipped. The two synced records are E631's Annual and
        // Sick rows.
        Assert.Equal((1, 1, 2), (result.Int("employeesUpdated"), result.Int("employeesSkippedNotOnSystem"), result.Int("leaveRecordsSynced")));
        var e = await GetAsync(admin, $"/api/PayrollEmployees/{emp}");
        // The entitlement of 15 and the balance of 12.5 come from the Annual row, and the
        // department from the row's first word.
        Assert.Equal((15, 12.5m, 5m, "OPS"), (e.Int("annualLeaveEntitlement"), e.Dec("currentLeaveBalance"), e.Dec("takenLeaveToDate"), e.Str("department")));
        var records = (await GetAsync(admin, $"/api/Leave/employee/{emp}")).EnumerateArray().ToDictionary(r => r.Str("leaveType")!, r => r.Dec("daysTaken"));
        // Each expected figure equals the second plus the fifth figure of its row: Annual 4 + 1 =
        // 5 and Sick 2 + 1 = 3.
        Assert.Equal(new Dictionary<string, decimal> { ["Annual"] = 5m, ["Sick"] = 3m }, records);
    }

    [Fact]
    public async Task LedgerRepairAndPurgeTools()
    {
        // The admin sets up the ledger and payroll data and checks the results.
        var admin = await app.AdminAsync();
        // This user holds only the VIP payroll import permission.
        var payroll = await ToolsUserAsync(app);
        // This user holds only the subledger repair permission, which the repair, reconcile and
        // purge tools use.
        var tools = await ToolsUserAsync(app, "Screen: System Tools - Subledger Balance Repair");
        // Neither the admin nor the payroll user may run the purge tools.
        await DeniedAsync(admin, "clear-payroll-data");
        await DeniedAsync(payroll, "clear-transactions");

        // Ledger data made through the program: periods, the default chart (without 2100 and 3999), a
        // customer whose opening balance was captured twice and a receipt of 150 into the bank.
        await PostAsync(admin, "/api/FinancialPeriods/years/generate", new { yearName = "FY2025", startDate = "2024-03-01" });
        // Posting with a null body creates the default chart of accounts.
        await JsonAsync(await admin.PostAsync("/api/GLAccounts/generate-defaults", null));
        // The period that contains 15 June 2024.
        var june = await GetAsync(admin, "/api/FinancialPeriods/Active?date=2024-06-15");
        // Every repair call below sends this same period.
        var period = new { financialPeriodId = june.Id("financialPeriodId") };
        // Before the missing accounts exist, the repair refuses and lists them.
        Assert.Contains("(1230, 2100, 3999) are missing", await TextAsync(tools.PostAsJsonAsync("/api/SystemTools/repair-subledger", period)));
        // Creates the two missing accounts plus an expense account, each under the category id
        // given.
        foreach (var (number, name, category) in new[] { ("2100", "Creditors Control", 310), ("3999", "Opening Balance Equity", 200), ("6015", "General Expenses", 600) })
            await PostAsync(admin, "/api/GLAccounts", new { accountNumber = number, accountName = name, categoryId = category });
        // Account ids are keyed by account number, for the journal lines below.
        var acc = (await GetAsync(admin, "/api/GLAccounts")).EnumerateArray().ToDictionary(a => a.Str("accountNumber")!, a => a.Id("accountId"));
        // The customer whose subledger balance the repair adjusts.
        var customer = (await PostAsync(admin, "/api/CustomerAccounts", new { customerName = "Acme" })).Id("customerAccountId");
        // Only lines on account 1230 carry the customer id; every other line gets null.
        object Line(string account, decimal debit, decimal credit) => new { accountId = acc[account], debit, credit, customerAccountId = account == "1230" ? customer : (Guid?)null };
        // Debit 500 to 1230 and credit 500 to 3999, a balanced opening entry.
        var opening = new[] { Line("1230", 500, 0), Line("3999", 0, 500) };
        // The opening entry is posted twice under the same reference, then a receipt of 150 moves
        // from 1230 into 1210.
        foreach (var (reference, lines) in new[] { ("OB-ACME", opening), ("OB-ACME", opening), ("RC-1", new[] { Line("1210", 150, 0), Line("1230", 0, 150) }) })
            await PostAsync(admin, "/api/Journals", new { journalDate = "2024-06-10", reference, description = reference, isPosted = true, lines }, HttpStatusCode.Created);

        // The repair runs for June.
        var repair = await PostAsync(tools, "/api/SystemTools/repair-subledger", period);
        // One of the two identical opening journals is removed.
        Assert.Contains($"Removed 1 duplicate customer opening balance journal entries in {june.Str("periodName")}.", repair.Logs());
        // 500 from the single remaining opening balance, less the 150 receipt, gives 350.
        Assert.Equal(350m, (await GetAsync(admin, "/api/CustomerAccounts")).EnumerateArray().Single(c => c.Id("customerAccountId") == customer).Dec("currentBalance"));
        // Every journal posted here balances, so there is nothing for this tool to fix.
        Assert.Contains("No repairable unbalanced journal entries were found in General Ledger.", (await PostAsync(tools, "/api/SystemTools/repair-unbalanced-journals", period)).Logs());
        // The range spans June alone, and the reconciliation is closed.
        var recon = await PostAsync(tools, "/api/SystemTools/reconcile-bank-range", new { bankAccountId = acc["1210"], fromFinancialPeriodId = period.financialPeriodId, toFinancialPeriodId = period.financialPeriodId, closeReconciliations = true });
        // The 150 receipt is the only bank transaction cleared in June.
        Assert.Contains($"  -> [{june.Str("periodName")}] Reconciled 1 transaction(s) (1 newly cleared) | Statement & Book Balance: R 150.00 | Status: Closed", recon.Logs());

        // Payroll data made through the program: imported payslips and a leave record.
        await ImportVipAsync(payroll, "E681", "PURGE ME");
        // The imported employee is found by code.
        var emp = (await EmployeeByCodeAsync(admin, "E681")).Id("payrollEmployeeId");
        // Sick leave for one day, sent with no status.
        await PostAsync(admin, "/api/Leave", new { payrollEmployeeId = emp, startDate = "2026-11-02", endDate = "2026-11-02", leaveType = "Sick" }, HttpStatusCode.Created);

        // Clearing transactions removes the payslips but keeps the employee.
        var cleared = await ToolAsync(tools, "clear-transactions");
        // The log names the Payslips table.
        Assert.Contains("  Successfully cleared table: Payslips", cleared.Logs());
        // No payslips remain.
        Assert.Equal(0, (await GetAsync(admin, "/api/PayrollEmployees/payslips/all")).GetArrayLength());
        // With no payslips left, the latest-payslip endpoint returns 404.
        Assert.Equal(404, (int)(await admin.GetAsync($"/api/PayrollEmployees/{emp}/latest-payslip")).StatusCode);
        // The leave record survives clearing transactions.
        Assert.Equal(1, (await GetAsync(admin, $"/api/Leave/employee/{emp}")).GetArrayLength());

        // Clearing payroll data removes the master data and leave as well.
        var purged = await ToolAsync(tools, "clear-payroll-data");
        // The log line is matched by prefix, because the text after the opening parenthesis can
        // vary.
        Assert.Contains(purged.Logs(), l => l!.StartsWith("  Successfully cleared payroll table: PayrollEmployees ("));
        // No employees remain.
        Assert.Equal(0, (await GetAsync(admin, "/api/PayrollEmployees")).GetArrayLength());
        // No leave records remain.
        Assert.Equal(0, (await GetAsync(admin, "/api/Leave")).GetArrayLength());
    }
}

// The fleet repairs read the logistics source. A class of its own, so the purge tools
// above cannot reach its ledger.
public class FleetRepairTests(AppServer app) : IClassFixture<AppServer>
{
    [Fact]
    public async Task FleetRepairs_ImportMissingCreditNotes_AndRealignPeriods()
    {
        // The admin configures the logistics source and runs the import.
        var admin = await app.AdminAsync();
        var acc = await Ledger.SetUpAsync(admin);
        // The source holds invoice INV100 and credit note CN600, linked to it and flagged 'Y' in
        // CACCOUNT_EXPORT.
        await using var src = await Logistics.CreateAsync("""
            INSERT INTO audittrans (SYSTEMTYPE,TRANTYPE,TRANNO,ACCOUNT,TRANDATE,TRANPERIOD,DEBITAMOUNT,CREDITAMOUNT,SUBTOTAL,VATAMOUNT,LINKEDINVNO,CACCOUNT_EXPORT) VALUES
            (1,'DI','INV100','C001','2026-03-05',202603,1150,0,1000,150,NULL,'N'),
            (1,'DC','CN600','C001','2026-03-21',202603,0,57.5,50,7.5,'INV100','Y');
            INSERT INTO loadcons VALUES ('S01',1000,NULL,'INV100',NULL);
            INSERT INTO clients VALUES ('C001','Acme Haulage');
            """);
        // The settings are saved with enabled set to false.
        await Logistics.SaveSettingsAsync(admin, src.Name, acc, enabled: false);
        // The import runs once, and CN600 gets no journal from it, as the check below shows.
        await Ledger.PostAsync(admin, "/api/Logistics/import");
        // The March 2026 period, for the credit-note repair.
        var march = new { financialPeriodId = (await admin.GetFromJsonAsync<JsonElement>("/api/FinancialPeriods/Active?date=2026-03-15")).Id("financialPeriodId") };

        // The admin is refused the credit-note repair.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync("/api/SystemTools/repair-fleet-credit-notes", march)).StatusCode);
        // Reuses the payroll class's helper to make a user with the repair permission.
        var tools = await PayrollTests.ToolsUserAsync(app, "Screen: System Tools - Subledger Balance Repair");
        // CN600 is marked exported in the source but has no journal: the repair imports it.
        Assert.IsType<DBNull>(await Ledger.LinesAsync(app, "CN600"));
        // The repair for March imports the credit note.
        await Ledger.PostAsync(tools, "/api/SystemTools/repair-fleet-credit-notes", march);
        // Customer 1230 is credited 57.50, which is the 50 net on 4100 plus the 7.50 VAT on 2150.
        Assert.Equal("1230 0.00/57.50; 2150 7.50/0.00; 4100 50.00/0.00", await Ledger.LinesAsync(app, "CN600"));

        // The source moves INV100 into April: its journal follows, dated into the new period, also
        // when a second year over the same months gives each month two periods.
        await Ledger.PostAsync(admin, "/api/FinancialPeriods/years/generate", new { yearName = "FY2027 copy", startDate = "2026-03-01" });
        // Only the source row changes, to period 202604 and 2 April.
        await src.ExecuteAsync("UPDATE audittrans SET TRANPERIOD = 202604, TRANDATE = '2026-04-02' WHERE TRANNO = 'INV100'");
        // adjustDatesToPeriod also moves the journal date into the new period.
        var realign = await Ledger.PostAsync(tools, "/api/SystemTools/realign-fleet-periods", new { adjustDatesToPeriod = true });
        // The log names both periods and the source period number.
        Assert.Contains("Realigned INV100: Period updated from 'March 2026' to 'April 2026' (matches MySQL TRANPERIOD 202604).", realign.Logs());
        // The expected journal date is 1 April 2026, not the source's 2 April.
        Assert.Equal(new DateTime(2026, 4, 1), await app.ScalarAsync("SELECT \"JournalDate\" FROM \"JournalEntries\" WHERE \"Reference\" = 'INV100'"));
    }
}

/// <summary>
/// Short accessors used by both test classes. GetProperty throws KeyNotFoundException when the
/// property is missing, and the Get calls throw InvalidOperationException when the value is of the
/// wrong JSON kind.
/// </summary>
file static class PayrollJson
{
    public static decimal Dec(this JsonElement e, string name) => e.GetProperty(name).GetDecimal();
    /// <summary>
    /// Returns null for a JSON null value rather than throwing.
    /// </summary>
    public static string? Str(this JsonElement e, string name) => e.GetProperty(name).GetString();
    public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();
    /// <summary>
    /// The value must be a JSON string in a form that GetGuid accepts.
    /// </summary>
    public static Guid Id(this JsonElement e, string name) => e.GetProperty(name).GetGuid();
    /// <summary>
    /// Reads the tools' "logs" array as strings, in order, for the tests to search.
    /// </summary>
    public static IEnumerable<string?> Logs(this JsonElement e) => e.GetProperty("logs").EnumerateArray().Select(l => l.GetString());
}

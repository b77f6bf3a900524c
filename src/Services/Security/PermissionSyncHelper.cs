/*
 * Builds the list of permission names the application should have and brings the Permissions and
 * UserPermissions tables in line with it through an Entity Framework context. Screen names come
 * from the links in sidebar.html, read from disk or from an embedded resource, and
 * ParseSidebarHtml flattens them into "parent - child" paths. A built-in list is used when nothing
 * is parsed, and a fixed set of action names is always added. SyncPermissions then inserts missing
 * permissions, copies user grants along a rename map, removes stale screen permissions only when
 * the names came from a sidebar, and grants every permission to one fixed administrator account;
 * these phases save separately, so a later failure leaves earlier saves committed.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talnomex.Backend.Services.Security
{
    /// <summary>
    /// Holds no state between calls, so each call rebuilds the name list and reads the database
    /// again.
    /// </summary>
    public static class PermissionSyncHelper
    {
        /// <summary>
        /// Runs every phase against the given context and catches all exceptions itself, so a
        /// caller learns of a failure only from the console message.
        /// </summary>
        public static void SyncPermissions(string frontendPath, CompanyDbContext context)
        {
            try
            {
                // 1. Locate sidebar.html
                string sidebarPath = System.IO.Path.Combine(frontendPath, "sidebar.html");
                // When the first candidate is missing, the six fallback locations are tried in the
                // listed order and the first file that exists wins. If none exists, sidebarPath
                // keeps the missing original, and the existence check below sends control to the
                // embedded resource.
                if (!System.IO.File.Exists(sidebarPath))
                {
                    // Fallback to relative/absolute search
                    string[] searchPaths = new[]
                    {
                        System.IO.Path.Combine(AppContext.BaseDirectory, "..", "Frontend", "sidebar.html"),
                        System.IO.Path.Combine(AppContext.BaseDirectory, "Frontend", "sidebar.html"),
                        System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "Frontend", "sidebar.html"),
                        System.IO.Path.Combine(AppContext.BaseDirectory, "sidebar.html"),
                        System.IO.Path.Combine(Environment.CurrentDirectory, "..", "Frontend", "sidebar.html"),
                        System.IO.Path.Combine(Environment.CurrentDirectory, "Frontend", "sidebar.html")
                    };
                    foreach (var p in searchPaths)
                    {
                        if (System.IO.File.Exists(p))
                        {
                            sidebarPath = p;
                            break;
                        }
                    }
                }

                // Holds every name to seed: parsed screens with a "Screen: " prefix, then the
                // action names with no prefix. Its contents also decide which stored screen
                // permissions count as obsolete in the deletion phase.
                var screens = new List<string>();
                // Set only when a sidebar source yielded at least one link. It alone turns on the
                // deletion phase, so names from the built-in default list never cause stored
                // permissions to be removed.
                bool screensFromSidebar = false;

                if (System.IO.File.Exists(sidebarPath))
                {
                    try
                    {
                        string html = System.IO.File.ReadAllText(sidebarPath);
                        var parsedScreens = ParseSidebarHtml(html);
                        foreach (var s in parsedScreens)
                        {
                            // The "Screen: " prefix keeps screen permissions apart from action
                            // permissions in the same table, and both the fallback check and the
                            // deletion phase rely on it. For example, a parsed "Reports -
                            // Customers - Statements" is stored as "Screen: Reports - Customers -
                            // Statements".
                            screens.Add($"Screen: {s}");
                        }
                        // If a readable file has no qualifying links, the flag stays false, the
                        // default list is loaded and nothing is deleted.
                        screensFromSidebar = parsedScreens.Count > 0;
                        Console.WriteLine($"[PermissionSyncHelper] Parsed {parsedScreens.Count} screen permissions from {sidebarPath}");
                    }
                    catch (Exception parseEx)
                    {
                        // A read or parse error is logged and the sync goes on with an empty list,
                        // which the default list then fills.
                        Console.WriteLine("[PermissionSyncHelper] Error reading/parsing sidebar.html: " + parseEx.Message);
                    }
                }
                else
                {
                    // Fallback to embedded resource if file still missing
                    try
                    {
                        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                        // GetManifestResourceStream returns null when the assembly has no resource
                        // with this exact name, which leads to the warning below.
                        using (var stream = assembly.GetManifestResourceStream("EmbeddedFrontend.sidebar.html"))
                        {
                            if (stream != null)
                            {
                                using (var reader = new System.IO.StreamReader(stream))
                                {
                                    string embeddedHtml = reader.ReadToEnd();
                                    var parsedEmbedded = ParseSidebarHtml(embeddedHtml);
                                    foreach (var s in parsedEmbedded)
                                    {
                                        screens.Add($"Screen: {s}");
                                    }
                                    screensFromSidebar = parsedEmbedded.Count > 0;
                                    Console.WriteLine($"[PermissionSyncHelper] Parsed {parsedEmbedded.Count} screen permissions from EmbeddedFrontend.sidebar.html");
                                }
                            }
                            else
                            {
                                Console.WriteLine("[PermissionSyncHelper] Warning: sidebar.html not found after search fallbacks.");
                            }
                        }
                    }
                    catch (Exception embEx)
                    {
                        Console.WriteLine("[PermissionSyncHelper] Error reading embedded sidebar.html: " + embEx.Message);
                    }
                }

                // 1b. If no screens were found, fall back to the default screen list
                if (!screens.Any(p => p.StartsWith("Screen: ")))
                {
                    // Reached when neither source produced a link. These entries have no prefix
                    // and get "Screen: " in the loop below, so they end up in the same form as
                    // parsed entries.
                    Console.WriteLine("[PermissionSyncHelper] No screen permissions found. Loading default screen permissions list.");
                    var defaultList = new string[]
                    {
                        "Dashboard",
                        "System Setup - Company Information", "System Setup - System Settings", "System Setup - Financial Periods",
                        "System Setup - VAT Setup", "System Setup - System Numbering", "System Setup - Multi-Currency",
                        "System Setup - Terms & Conditions", "System Setup - User Management", "System Setup - Automated Report Emails",
                        "Master Data - General Ledger - Accounts", "Master Data - General Ledger - Groups",
                        "Master Data - General Ledger - Budget Setup", "Master Data - General Ledger - Projects",
                        "Master Data - General Ledger - Cost Centers", "Master Data - Customers - Accounts",
                        "Master Data - Customers - Groups", "Master Data - Suppliers - Accounts", "Master Data - Suppliers - Groups",
                        "Master Data - Inventory - Items", "Master Data - Inventory - Categories", "Master Data - Inventory - Warehouses",
                        "Master Data - Inventory - Valuation", "Master Data - Assets - Register", "Master Data - Assets - Categories",
                        "Master Data - Assets - Disposal History", "Master Data - Assets - Valuation",
                        "Financial Transactions - General Ledger - Journals", "Financial Transactions - General Ledger - Cash Book & Bank Manager",
                        "Financial Transactions - General Ledger - Bank Reconciliation", "Financial Transactions - General Ledger - Forex Revaluation",
                        "Financial Transactions - Customers - Quotations", "Financial Transactions - Customers - Sales Orders",
                        "Financial Transactions - Customers - Tax Invoices", "Financial Transactions - Customers - Credit Notes",
                        "Financial Transactions - Customers - Debit Notes", "Financial Transactions - Customers - Receipts",
                        "Financial Transactions - Customers - Recurring Invoices", "Financial Transactions - Customers - Matching & Allocation",
                        "Financial Transactions - Suppliers - Quotations / RFQs", "Financial Transactions - Suppliers - Purchase Orders",
                        "Financial Transactions - Suppliers - GRN", "Financial Transactions - Suppliers - Invoices",
                        "Financial Transactions - Suppliers - Credit Notes & Returns", "Financial Transactions - Suppliers - Debit Note",
                        "Financial Transactions - Suppliers - Payment Remittances", "Financial Transactions - Suppliers - Payments",
                        "Financial Transactions - Suppliers - Matching & Allocation", "Financial Transactions - Assets - Depreciation",
                        "Financial Transactions - Assets - Tax Schedule", "Reports - General Ledger - Trial Balance",
                        "Reports - General Ledger - Balance Sheet", "Reports - General Ledger - Profit/Loss",
                        "Reports - General Ledger - Project & Cost Center Reports", "Reports - General Ledger - Cash Flow Statement",
                        "Reports - General Ledger - Management Accounts", "Reports - General Ledger - Vat 201 Report", "Reports - General Ledger - Detailed VAT Report", "Reports - General Ledger - Tax Forecasting",
                        "Reports - General Ledger - VAT Submission Engine", "Reports - General Ledger - Ledger Details", "Reports - General Ledger - General Ledger Report", "Reports - General Ledger - Transaction Totals", "Reports - Customers - Age Analysis",
                        "Reports - Customers - Statements", "Reports - Customers - Month End Send",
                        "Reports - Customers - Ledger Details", "Reports - Customers - Control Account Recon",
                        "Reports - Customers - Unallocated Receipts", "Reports - Customers - Sales Analysis",
                        "Reports - Customers - Account Details", "Reports - Suppliers - Age Analysis", "Reports - Suppliers - Invoices Report",
                        "Reports - Suppliers - Remittance", "Reports - Suppliers - Ledger Details", "Reports - Suppliers - Control Account Recon",
                        "Reports - Suppliers - Unallocated Payments", "Reports - Suppliers - GRN Accruals",
                        "Reports - Suppliers - Account Details", "Reports - Inventory - On Hand", "Reports - Inventory - Evaluation",
                        "Reports - Inventory - Inventory Reconciliation",
                        "Analytics & Intelligence - Advanced Analytics", "Analytics & Intelligence - Intelligence Hub", "Analytics & Intelligence - Sustainability Simulator", "Analytics & Intelligence - Trends Analysis", "Analytics & Intelligence - Monthly Forecast", "Analytics & Intelligence - Financial Forecast", "Analytics & Intelligence - Cash Flow Forecast", "Payroll - Payroll Master", "Payroll - Payroll Batches",
                        "Payroll - Reports - Reporting Hub", "Payroll - Reports - EMP201 Monthly Summary", "Payroll - Reports - Payment Reconciliation",
                        "Payroll - Reports - Leave History Report", "Payroll - Reports - SARS Certificates (IRP5)", "Payroll - SARS Tax Submissions",
                        "Payroll - Payroll Settings", "Payroll - Financial Integration", "Logistics - Fleet Management", "Logistics - Employee Management",
                        "Logistics - Trip & Load Logs", "Logistics - Logistics Financials", "Logistics - Service & Maintenance",
                        "Logistics - Fuel System - Maintenance - Fuel Types", "Logistics - Fuel System - Maintenance - Depots",
                        "Logistics - Fuel System - Maintenance - Third Party Integration", "Logistics - Fuel System - Transactions",
                        "Logistics - Fuel System - Reports", "Logistics - Washbay & Parking - Maintenance - Wash & Parking Types",
                        "Logistics - Washbay & Parking - Maintenance - Wash & Parking Depots", "Logistics - Washbay & Parking - Orders",
                        "Logistics - Washbay & Parking - Reports Summary", "System Tools - Subledger Balance Repair", "System Tools - VIP Payroll Import (PDF & Excel)", "Year-End Closing"
                    };
                    foreach (var p in defaultList)
                    {
                        screens.Add($"Screen: {p}");
                    }
                    Console.WriteLine($"[PermissionSyncHelper] Seeded {defaultList.Length} fallback screen permissions.");
                }

                // 2. Define Action Permissions (Granular)
                var actions = new List<string>
                {
                    "GL - Post Journals",
                    "GL - Bank Reconciliation",
                    "GL - Cash Book Entries",
                    "GL - Period Management",
                    "Customers - Manage Accounts",
                    "Customers - Issue Quotations & Orders",
                    "Customers - Issue Invoices & Credit Notes",
                    "Customers - Process Receipts & Allocations",
                    "Suppliers - Manage Accounts",
                    "Suppliers - Issue Purchase Orders & GRNs",
                    "Suppliers - Capture Supplier Invoices",
                    "Suppliers - Process Payments & Allocations",
                    "Inventory - Stock Adjustments & Items",
                    "Assets - Register & Depreciation Run",
                    "Payroll - View Confidential Salaries",
                    "Payroll - Process Payroll Batches",
                    "Payroll - Tax & SARS Submissions",
                    "Loads - Create Trip",
                    "Loads - Update Trip Status",
                    "Loads - Batch Invoice",
                    "Diesel - Record Fuel",
                    "Washbay - Process Orders",
                    "Logistics - Trigger MySQL Import",
                    "System - User Management & Security",
                    "System - Company Settings & Configuration",
                    "System - Year-End Closing",
                    "System - Subledger Repair Tools",
                    "VAT - SARS Submission"
                };

                // Add actions to the screens list so they are also seeded
                foreach (var action in actions)
                {
                    // Stops an action name from being added twice when the list already holds the
                    // same string. The check scans the list once for each action.
                    if (!screens.Contains(action))
                    {
                        screens.Add(action);
                    }
                }

                // Fetch existing permissions
                var existingPerms = context.Permissions.ToList();
                // Built once from the rows already stored and used only for the insert check
                // below.
                var existingPermNames = existingPerms.Select(p => p.PermissionName).ToHashSet();

                // This flag is reused. It first marks pending inserts, and after the reset it
                // marks pending grant copies and deletions.
                bool addedPermissions = false;

                // 3. Add missing screen permissions
                foreach (var screen in screens)
                {
                    if (!existingPermNames.Contains(screen))
                    {
                        context.Permissions.Add(new Permission { PermissionName = screen });
                        addedPermissions = true;
                    }
                }

                if (addedPermissions)
                {
                    // Saving before the rename step means the refetch returns the new rows with
                    // their stored PermissionId values, which the grant copying and the
                    // administrator step need.
                    context.SaveChanges();
                    // Refetch all permissions (including newly added ones)
                    existingPerms = context.Permissions.ToList();
                    addedPermissions = false; // reset to check for deletions
                }

                // Migration map: Source Name -> Target Name
                var nameMigrationDtos = new List<(string OldName, string NewName)>
                {
                    ("Screen: Financial Transactions - Suppliers - Return To Supplier", "Screen: Financial Transactions - Suppliers - Credit Notes & Returns"),
                    ("Screen: Financial Transactions - Suppliers - Invoices", "Screen: Financial Transactions - Suppliers - Credit Notes & Returns"),
                    ("Screen: Financial Transactions - Suppliers - Purchase Orders", "Screen: Financial Transactions - Suppliers - Quotations / RFQs"),
                    ("Screen: Financial Transactions - Suppliers - Payments", "Screen: Financial Transactions - Suppliers - Payment Remittances"),
                    ("Screen: Reports - Suppliers - Invoices Report", "Screen: Reports - Suppliers - Draft Invoices Report"),
                    ("Screen: Reports - Customers - Age Analysis", "Screen: Reports - Customers - Draft Invoices Report"),
                    ("Screen: Reports - General Ledger - 13-Week Cash Flow Forecast", "Screen: Analytics & Intelligence - 13-Week Cash Flow Forecast"),
                    ("Screen: Reports - General Ledger - Debt Service Coverage (DSCR)", "Screen: Analytics & Intelligence - Debt Service Coverage (DSCR)"),
                    ("Screen: Reports - General Ledger - Operational Direct Cash Flow", "Screen: Analytics & Intelligence - Operational Direct Cash Flow"),
                    ("Screen: Reports - General Ledger - Tax Forecasting", "Screen: Analytics & Intelligence - Tax Forecasting"),
                    ("Screen: Logistics - Washbay & Parking - Wash & Parking Orders", "Screen: Logistics - Washbay & Parking - Orders")
                };

                // Keeps the first row of each name, so two rows with the same name do not make
                // ToDictionary throw. Lookups for the rename map go through this dictionary.
                var permMap = existingPerms.GroupBy(p => p.PermissionName).ToDictionary(g => g.Key, g => g.First());
                var allUserPermissions = context.UserPermissions.ToList();
                // Existing (user, permission) pairs are held in memory and extended as grants are
                // queued, so a user gets at most one new row per target. For example, if neither
                // of the two supplier names mapped to "Credit Notes & Returns" is a current
                // screen, a user holding both gets that target only once, because the second entry
                // finds the pair already present.
                var existingUserPermPairs = allUserPermissions.Select(up => (up.UserId, up.PermissionId)).ToHashSet();

                foreach (var dto in nameMigrationDtos)
                {
                    string oldName = dto.OldName;
                    string newName = dto.NewName;

                    // Grants are copied only when both the old and the new name exist as
                    // permissions and the old name is no longer a current screen. The old
                    // permission and its grants are not touched here.
                    if (!screens.Contains(oldName) && permMap.TryGetValue(oldName, out var sourcePerm) && permMap.TryGetValue(newName, out var targetPerm))
                    {
                        // Find all user mappings to sourcePerm
                        var userIds = allUserPermissions.Where(up => up.PermissionId == sourcePerm.PermissionId).Select(up => up.UserId).Distinct().ToList();
                        // Grants are only queued here. They are written together with the
                        // deletions by the save further down.
                        foreach (var uId in userIds)
                        {
                            if (!existingUserPermPairs.Contains((uId, targetPerm.PermissionId)))
                            {
                                context.UserPermissions.Add(new UserPermission { UserId = uId, PermissionId = targetPerm.PermissionId });
                                existingUserPermPairs.Add((uId, targetPerm.PermissionId));
                                addedPermissions = true;
                            }
                        }
                    }
                }

                // 4. Delete obsolete screen permissions (only if we parsed from sidebar or embedded)
                if (screensFromSidebar)
                {
                    // Iterates the refetched list, so rows inserted above are checked as well;
                    // their names all come from screens, so they stay.
                    foreach (var p in existingPerms)
                    {
                        // Only names with the "Screen: " prefix are candidates, so action
                        // permissions are never removed here. A screen that drops out of the
                        // sidebar loses its permission and every grant of it; grants copied above
                        // for a listed rename carry those users' access over to the new name.
                        if (p.PermissionName.StartsWith("Screen: ") && !screens.Contains(p.PermissionName))
                        {
                            // Delete mappings first
                            var mappings = context.UserPermissions.Where(up => up.PermissionId == p.PermissionId).ToList();
                            // Grant rows are read from the database with one query per obsolete
                            // permission. They are removed before their permission so that no
                            // grant is left referring to a removed permission.
                            if (mappings.Any())
                            {
                                context.UserPermissions.RemoveRange(mappings);
                            }
                            context.Permissions.Remove(p);
                            addedPermissions = true;
                        }
                    }
                }

                if (addedPermissions)
                {
                    // One save commits both the copied grants and the deletions.
                    context.SaveChanges();
                    Console.WriteLine("[PermissionSyncHelper] Database permissions synchronized.");
                }

                // 5. Ensure the built-in administrator has ALL permissions
                var superAdmin = context.Users.FirstOrDefault(u => u.EmailAddress == "admin@company.example");
                // The account is matched by exact email address against a fixed value. If no such
                // user exists, this step is skipped.
                if (superAdmin != null)
                {
                    // Read after the saves above, so the administrator receives newly seeded
                    // permissions and never a deleted one.
                    var allPerms = context.Permissions.ToList();
                    var assignedPermIds = context.UserPermissions
                        .Where(up => up.UserId == superAdmin.UserId)
                        .Select(up => up.PermissionId)
                        .ToHashSet();

                    bool changes = false;
                    foreach (var p in allPerms)
                    {
                        // Only missing pairs are added, so once the administrator holds
                        // everything, later runs add nothing and skip the save.
                        if (!assignedPermIds.Contains(p.PermissionId))
                        {
                            context.UserPermissions.Add(new UserPermission
                            {
                                UserId = superAdmin.UserId,
                                PermissionId = p.PermissionId
                            });
                            changes = true;
                        }
                    }

                    if (changes)
                    {
                        context.SaveChanges();
                        Console.WriteLine("[PermissionSyncHelper] All permissions granted to admin@company.example.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in the lookup, in a save or outside the inner handlers end up here.
                // Only the message is logged, and anything saved before the failure stays in the
                // database.
                Console.WriteLine("[PermissionSyncHelper] Error syncing permissions: " + ex.Message);
            }
        }

        /// <summary>
        /// Single-pass HTML parser that collects the text of linked anchors,
        /// prefixed by the titles of the submenus they are nested in.
        /// </summary>
        private static List<string> ParseSidebarHtml(string html)
        {
            var results = new List<string>();
            // Splitting on a capturing group keeps the matched tags in the output, so the array
            // holds text and whole tags in document order. For example, <li><a
            // href="tb.html">Trial Balance</a></li> yields "", "<li>", "", the opening a tag,
            // "Trial Balance", "</a>", "", "</li>", ""; the empty strings are skipped below.
            var tokens = Regex.Split(html, @"(<[^>]+>)");

            // Titles of the submenus currently open, outermost first. They are joined in front of
            // each link's text.
            var parentStack = new List<string>();
            // One entry per open ul, so each closing ul knows whether it must pop a title from
            // parentStack. Plain lists push nothing there.
            var ulStack = new Stack<bool>(); // true = submenu, false = regular or parent menu
            
            // State
            bool insideAnchor = false;
            // An empty value at the closing a means the anchor had no double-quoted href, which
            // marks it as a menu header rather than a link.
            string currentHref = "";
            // Collects the tags and text between an opening and a closing a. The opening tag
            // itself is included, but tag stripping removes it again.
            List<string> anchorContentTokens = new List<string>();
            // Text of the last header anchor. It is not cleared after use, so a submenu that opens
            // with no new header reuses the previous one.
            string currentParentScreen = "";

            foreach (var token in tokens)
            {
                if (string.IsNullOrEmpty(token)) continue;

                // A token counts as a tag only if it starts with < and ends with >. Text fragments
                // fall to the else branch.
                if (token.StartsWith("<") && token.EndsWith(">"))
                {
                    // HTML Tag
                    var tagMatch = Regex.Match(token, @"^</?([a-zA-Z0-9:-]+)");
                    // Tokens whose name does not match this pattern, such as comments or a
                    // doctype, are ignored completely, even inside an anchor.
                    if (tagMatch.Success)
                    {
                        // Lower-casing makes <A> and <UL> behave like a and ul.
                        var tagName = tagMatch.Groups[1].Value.ToLower();
                        var isClosing = token.StartsWith("</");

                        if (tagName == "a")
                        {
                            if (!isClosing)
                            {
                                // Opening <a>
                                insideAnchor = true;
                                // Clearing here drops any text left from an earlier anchor,
                                // including one that was never closed.
                                anchorContentTokens.Clear();
                                // Only double-quoted href values are read. A single-quoted or
                                // empty href gives "", so that anchor is treated as a header.
                                var hrefMatch = Regex.Match(token, @"href=""([^""]+)""");
                                currentHref = hrefMatch.Success ? hrefMatch.Groups[1].Value : "";
                            }
                            else
                            {
                                // Closing </a>
                                insideAnchor = false;
                                string contentHtml = string.Concat(anchorContentTokens).Trim();
                                // Inner tags such as icons or spans are stripped, and runs of
                                // whitespace become one space. For example, "  Trial\n   Balance
                                // <span>x</span>" becomes "Trial Balance x".
                                string rawText = Regex.Replace(contentHtml, @"<[^>]+>", "").Trim();
                                rawText = Regex.Replace(rawText, @"\s+", " ");

                                // An anchor with any other href, "#" included, is a screen named
                                // by the open submenu titles plus its own text. For example, a
                                // header "Reports" with a javascript: href, a submenu, a header
                                // "General Ledger", another submenu, and then a link "Trial
                                // Balance" give "Reports - General Ledger - Trial Balance".
                                if (!string.IsNullOrEmpty(currentHref) && !currentHref.StartsWith("javascript:"))
                                {
                                    var allParents = new List<string>(parentStack);
                                    allParents.Add(rawText);
                                    results.Add(string.Join(" - ", allParents));
                                }
                                else
                                {
                                    // The header text is held until the next submenu opens. An
                                    // anchor with empty text still overwrites it.
                                    currentParentScreen = rawText;
                                }
                            }
                        }
                        else if (tagName == "ul")
                        {
                            if (!isClosing)
                            {
                                // Opening <ul>
                                bool isSubmenu = token.Contains(@"class=""submenu") || token.Contains("submenu");
                                // The test matches "submenu" anywhere in the tag's markup, whether
                                // in the class attribute or elsewhere.
                                ulStack.Push(isSubmenu);
                                if (isSubmenu)
                                {
                                    parentStack.Add(currentParentScreen);
                                }
                            }
                            else
                            {
                                // Closing </ul>
                                if (ulStack.Count > 0)
                                {
                                    // A closing ul with no open ul is ignored, so stray closing
                                    // tags cannot pop from empty stacks.
                                    bool wasSubmenu = ulStack.Pop();
                                    if (wasSubmenu && parentStack.Count > 0)
                                    {
                                        parentStack.RemoveAt(parentStack.Count - 1);
                                    }
                                }
                            }
                        }

                        // Tags other than a and ul, and ul tags inside an anchor, are kept as
                        // anchor content. The opening a also lands here because insideAnchor was
                        // just set, while the closing a does not, because the flag was cleared.
                        if (insideAnchor)
                        {
                            anchorContentTokens.Add(token);
                        }
                    }
                }
                else
                {
                    // Plain Content
                    if (insideAnchor)
                    {
                        // Text outside any anchor, such as section labels, is dropped.
                        anchorContentTokens.Add(token);
                    }
                }
            }

            // Entries come out in document order, and duplicates are kept.
            return results;
        }
    }
}

/*
 * Builds an HTML email with optional attachments, sends it over SMTP, and then tries to put a copy
 * in the account's IMAP Sent folder. Each setting is looked up in the SystemSettings table first,
 * then in configuration, then in a built-in default. The settings are read once per send, and that
 * same list is passed to the Sent-folder step. The IMAP copy is attempted only after SMTP delivery
 * has not thrown. Any failure in the copy step is caught and written to the console, so it cannot
 * fail a message that has already gone out.
 */
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit;
using MailKit.Security;
using MimeKit;
using Microsoft.Extensions.Configuration;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Security;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Backend.Services
{
    public class EmailService : IEmailService
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Rows in SystemSettings from this context take precedence over configuration for every
        /// mail setting.
        /// </summary>
        private readonly CompanyDbContext _context;
        /// <summary>
        /// Used only to read the current user's FullName claim when no sender name is passed in.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public EmailService(IConfiguration config, CompanyDbContext context, IHttpContextAccessor httpContextAccessor)
        {
            _config = config;
            _context = context;
            _httpContextAccessor = httpContextAccessor;
        }

        public async Task SendEmailWithAttachmentAsync(string[] recipients, string subject, string body, byte[] attachment, string fileName, string? senderName = null, bool requestReadReceipt = false)
        {
            // Wraps the single file in a one-element list. If the bytes are null or empty, the
            // multi-attachment path skips them and the mail goes out without an attachment.
            await SendEmailWithAttachmentsAsync(recipients, subject, body, new System.Collections.Generic.List<(string, byte[])> { (fileName, attachment) }, senderName, requestReadReceipt);
        }

        public async Task SendEmailWithAttachmentsAsync(string[] recipients, string subject, string body, System.Collections.Generic.List<(string FileName, byte[] Content)> attachments, string? senderName = null, bool requestReadReceipt = false)
        {
            // Load configuration from SystemSettings (Local DB) with fallback to Env/appsettings
            var settings = _context.SystemSettings.ToList();
            // Each value is resolved by ?? chains. A missing row, or a row whose value is null,
            // falls through to configuration. A row holding an empty string stops the chain
            // because ?? only tests for null. If a key is duplicated, FirstOrDefault takes the
            // first row.
            var smtpHost = settings.FirstOrDefault(s => s.SettingKey == "SMTP_HOST")?.SettingValue ?? _config["Email:Host"] ?? "localhost";
            var smtpPort = settings.FirstOrDefault(s => s.SettingKey == "SMTP_PORT")?.SettingValue ?? _config["Email:Port"] ?? "25";
            // User and password have no default and may end up null. Authentication below is
            // skipped whenever the user is empty.
            var smtpUser = settings.FirstOrDefault(s => s.SettingKey == "SMTP_USER")?.SettingValue ?? _config["Email:Username"];
            var smtpPass = settings.FirstOrDefault(s => s.SettingKey == "SMTP_PASS")?.SettingValue ?? _config["Email:Password"];
            var smtpFrom = settings.FirstOrDefault(s => s.SettingKey == "SMTP_FROM")?.SettingValue ?? _config["Email:From"] ?? "support@helpdesk.example";
            // Later read with bool.Parse, and the port with int.Parse. Text other than true or
            // false, or a non-numeric port, throws before any connection is made.
            var smtpSsl = settings.FirstOrDefault(s => s.SettingKey == "SMTP_SSL")?.SettingValue ?? _config["Email:UseSsl"] ?? "false";

            // Skip if default localhost (meaning SMTP isn't configured)
            if (smtpHost == "localhost" && string.IsNullOrEmpty(_config["Email:Host"]))
            {
                // Thrown only when the resolved host is exactly "localhost" and configuration has
                // no Email:Host. This covers both the case where nothing is configured and the
                // case where a SMTP_HOST row itself says localhost.
                throw new Exception("Email Configuration Missing: Please set up your SMTP server in Company Settings.");
            }

            // Resolve sender name
            var finalSenderName = senderName;
            if (string.IsNullOrWhiteSpace(finalSenderName))
            {
                // Null-conditional access returns null when there is no current HTTP request. In
                // that case the fixed name below is used.
                finalSenderName = _httpContextAccessor.HttpContext?.User?.FindFirst("FullName")?.Value;
            }
            if (string.IsNullOrWhiteSpace(finalSenderName))
            {
                finalSenderName = "Talnomex Support";
            }

            var message = new MimeMessage();
            // The display name changes from sender to sender, but the address is always the
            // resolved From address.
            message.From.Add(new MailboxAddress(finalSenderName, smtpFrom));
            // Blank entries are skipped and the others are trimmed. MailboxAddress.Parse throws on
            // a malformed address, which aborts the whole send before connecting. An all-blank
            // array produces a message with no To recipients.
            foreach (var r in recipients)
            {
                if (!string.IsNullOrWhiteSpace(r))
                    message.To.Add(MailboxAddress.Parse(r.Trim()));
            }
            message.Subject = subject;
            
            if (requestReadReceipt)
            {
                // Both read-receipt headers point at the From address, not at any per-user
                // address.
                message.Headers.Add("Disposition-Notification-To", smtpFrom);
                message.Headers.Add("Return-Receipt-To", smtpFrom);
            }

            var builder = new BodyBuilder { HtmlBody = body };
            if (attachments != null)
            {
                foreach (var att in attachments)
                {
                    // Null or zero-length contents are dropped, so callers may pass an attachment
                    // slot that turns out to be empty.
                    if (att.Content != null && att.Content.Length > 0)
                    {
                        // MimeKit derives the attachment's content type from the file name's
                        // extension.
                        builder.Attachments.Add(att.FileName, att.Content);
                    }
                }
            }
            message.Body = builder.ToMessageBody();

            // 1. Send SMTP
            using (var client = new SmtpClient())
            {
                int port = int.Parse(smtpPort);
                bool useSsl = bool.Parse(smtpSsl);
                // When SSL is true, TLS starts on connect. When it is false, the client upgrades
                // with STARTTLS if the server offers it and otherwise continues unencrypted.
                await client.ConnectAsync(smtpHost, port, useSsl ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable);

                // An empty user means the connection is used without logging in.
                if (!string.IsNullOrEmpty(smtpUser))
                {
                    await client.AuthenticateAsync(smtpUser, smtpPass);
                }

                await client.SendAsync(message);
                await client.DisconnectAsync(true);
                // Runs after disconnecting and only if SendAsync and DisconnectAsync did not
                // throw. It reuses the same settings list, so SMTP and IMAP see one snapshot.
                await SaveToSentFolderAsync(message, settings);
            }
        }

        /// <summary>
        /// IMAP settings fall back to their SMTP counterparts when blank. The method returns
        /// quietly when saving is turned off, when the host is missing or localhost, or when the
        /// user or password is missing.
        /// </summary>
        private async Task SaveToSentFolderAsync(MimeMessage message, List<Models.SystemSetting> settings)
        {
            try
            {
                // Check toggle setting
                var saveSetting = settings.FirstOrDefault(s => s.SettingKey == "SAVE_TO_SENT_ITEMS")?.SettingValue 
                                  ?? _config["Email:SaveToSentItems"] ?? "true";
                // Only a parsable false turns saving off. An unparsable value such as "yes" leaves
                // it on.
                if (bool.TryParse(saveSetting, out var saveFlag) && !saveFlag)
                {
                    return; // Toggled off
                }

                // Load IMAP or fallback to SMTP host / Username / Password
                var imapHost = settings.FirstOrDefault(s => s.SettingKey == "IMAP_HOST")?.SettingValue ?? _config["Email:ImapHost"];
                if (string.IsNullOrWhiteSpace(imapHost))
                {
                    // The IMAP checks use IsNullOrWhiteSpace rather than null, so an empty or
                    // blank IMAP_HOST row still falls back to the SMTP host.
                    imapHost = settings.FirstOrDefault(s => s.SettingKey == "SMTP_HOST")?.SettingValue ?? _config["Email:Host"];
                }

                // Compared case-insensitively, unlike the exact "localhost" check in the send
                // path.
                if (string.IsNullOrWhiteSpace(imapHost) || imapHost.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    return; // Cannot save to IMAP if no valid host
                }

                var imapPortStr = settings.FirstOrDefault(s => s.SettingKey == "IMAP_PORT")?.SettingValue ?? _config["Email:ImapPort"] ?? "993";
                var imapUser = settings.FirstOrDefault(s => s.SettingKey == "IMAP_USER")?.SettingValue ?? _config["Email:ImapUsername"];
                if (string.IsNullOrWhiteSpace(imapUser))
                {
                    imapUser = settings.FirstOrDefault(s => s.SettingKey == "SMTP_USER")?.SettingValue ?? _config["Email:Username"];
                }

                var imapPass = settings.FirstOrDefault(s => s.SettingKey == "IMAP_PASS")?.SettingValue ?? _config["Email:ImapPassword"];
                if (string.IsNullOrWhiteSpace(imapPass))
                {
                    imapPass = settings.FirstOrDefault(s => s.SettingKey == "SMTP_PASS")?.SettingValue ?? _config["Email:Password"];
                }

                var imapSslStr = settings.FirstOrDefault(s => s.SettingKey == "IMAP_SSL")?.SettingValue ?? _config["Email:ImapUseSsl"] ?? "true";
                var customSentFolder = settings.FirstOrDefault(s => s.SettingKey == "IMAP_SENT_FOLDER")?.SettingValue ?? _config["Email:SentFolder"];

                if (string.IsNullOrWhiteSpace(imapUser) || string.IsNullOrWhiteSpace(imapPass))
                {
                    return; 
                }

                // Parse IMAP settings safely
                int imapPort = int.TryParse(imapPortStr, out var p) ? p : 993;
                // Unparsable values fall back to defaults. For example, an IMAP_PORT of "abc"
                // becomes 993 and switches SSL on. An IMAP_PORT of "143" with an IMAP_SSL of "on"
                // gives port 143 with STARTTLS when offered.
                bool useSsl = bool.TryParse(imapSslStr, out var s) ? s : imapPort == 993;

                using (var imap = new ImapClient())
                {
                    // Timeout is in milliseconds and applies to each network operation on this
                    // client.
                    imap.Timeout = 15000; // 15s timeout to prevent hanging request threads
                    await imap.ConnectAsync(imapHost, imapPort, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
                    await imap.AuthenticateAsync(imapUser, imapPass);

                    // Four lookups run in order, and each one runs only if the previous one found
                    // nothing: the configured name, the special-use Sent folder, a scan of
                    // top-level personal folders, and then fixed names.
                    IMailFolder? sentFolder = null;

                    // 1. Try Custom Configured Folder setting
                    if (!string.IsNullOrWhiteSpace(customSentFolder))
                    {
                        try
                        {
                            // A name that does not exist throws, and the catch leaves sentFolder
                            // null for the next step.
                            sentFolder = await imap.GetFolderAsync(customSentFolder);
                        }
                        catch { /* Ignore if custom folder not found */ }
                    }

                    // 2. Fallback to standard Sent Items special folder attribute
                    if (sentFolder == null)
                    {
                        try
                        {
                            // Either a null result or an exception from servers without
                            // special-use support falls through to the scan.
                            sentFolder = imap.GetFolder(SpecialFolder.Sent);
                        }
                        catch { /* Ignore */ }
                    }

                    // 3. Fallback: search through subfolders for localized or provider-specific Sent folders
                    if (sentFolder == null && imap.PersonalNamespaces.Count > 0)
                    {
                        try
                        {
                            // Lists only the direct children of the first personal namespace,
                            // including unsubscribed folders. Nested folders are not examined
                            // here.
                            var root = imap.GetFolder(imap.PersonalNamespaces[0]);
                            var folders = await root.GetSubfoldersAsync(false);
                            sentFolder = folders.FirstOrDefault(f => 
                                (f.Attributes & FolderAttributes.Sent) != 0 ||
                                f.Name.Equals("Sent", StringComparison.OrdinalIgnoreCase) ||
                                f.Name.Equals("Sent Items", StringComparison.OrdinalIgnoreCase) ||
                                f.Name.Equals("Sent Messages", StringComparison.OrdinalIgnoreCase) ||
                                f.Name.Equals("INBOX.Sent", StringComparison.OrdinalIgnoreCase) ||
                                f.Name.Equals("INBOX/Sent", StringComparison.OrdinalIgnoreCase) ||
                                f.Name.Equals("Sent Objects", StringComparison.OrdinalIgnoreCase));
                        }
                        catch { /* Ignore */ }
                    }

                    // 4. Secondary fallback: direct name checking
                    if (sentFolder == null)
                    {
                        // Tried in this order, and the first name that resolves wins. For example,
                        // if both "Sent" and "Sent Items" exist, "Sent" is used.
                        var possibleNames = new[] { "Sent", "Sent Items", "INBOX.Sent", "Sent Messages", "Sent Objects", "Sent-Mail" };
                        foreach (var name in possibleNames)
                        {
                            try
                            {
                                sentFolder = await imap.GetFolderAsync(name);
                                if (sentFolder != null) break;
                            }
                            catch { /* Continue */ }
                        }
                    }

                    // If we found a valid folder, open it and append message
                    if (sentFolder != null)
                    {
                        // Opened read-write before appending. The Seen flag marks the copy as
                        // already read.
                        await sentFolder.OpenAsync(FolderAccess.ReadWrite);
                        await sentFolder.AppendAsync(message, MessageFlags.Seen);
                    }
                    else
                    {
                        // Log that folder could not be found
                        Console.WriteLine("[EmailService] Warning: Sent Items folder could not be identified on IMAP server.");
                    }

                    await imap.DisconnectAsync(true);
                }
            }
            catch (Exception ex)
            {
                // Fail silently/log since email was already sent via SMTP
                Console.WriteLine($"[EmailService] Notice: Could not save copy to IMAP Sent Items: {ex.Message}");
            }
        }
    }
}

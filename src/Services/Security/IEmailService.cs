/*
 * Declares sending one email to several recipients, with either a single named attachment or a
 * list of file name and content pairs. Both calls take an optional sender name and a read-receipt
 * flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Security
{
    public interface IEmailService
    {
        Task SendEmailWithAttachmentAsync(string[] recipients, string subject, string body, byte[] attachment, string fileName, string senderName = null, bool requestReadReceipt = false);
        Task SendEmailWithAttachmentsAsync(string[] recipients, string subject, string body, List<(string FileName, byte[] Content)> attachments, string senderName = null, bool requestReadReceipt = false);
    }
}

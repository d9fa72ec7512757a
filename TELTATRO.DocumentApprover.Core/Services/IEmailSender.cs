/*
 * Sends an email for a tenant to a comma-separated recipient list, with optional server
 * credentials, attachments and sender identity, and returns a string.
 */
namespace TELTATRO.DocumentApprover.Core.Services;

public interface IEmailSender
{
    Task<string> SendEmail(string tenantCode, string subject, string content, string recipientsCSV,
        string? emailServerUsername = null, string? emailServerPassword = null,
        (string AttachmentFileName, string AttachmentContentType, string Attachment)[]? attachments = null, string? fromName = null, string? fromEmailAddress = null);
}

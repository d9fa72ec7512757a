namespace TELTATRO.DocumentApprover.Core.Services;

public interface IEmailSender
{
    Task<string> SendEmail(string tenantCode, string subject, string content, string recipientsCSV,
        string emailServerUsername, string emailServerPassword,
        (string, string, string)[]? attachments = null, string? fromName = null, string? fromEmailAddress = null);
}

/*
 * Turns an e-mail request into a saga holding one send-email task and enqueues it on the service
 * bus for the e-mail sender service, so mail is never sent directly here. Attachments come in as
 * file name, content type and content tuples and are mapped to task attachments marked as
 * Base64-encoded strings. The caller gets back the message from the enqueue response.
 */
using TELTATRO.Common.Logging;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using Newtonsoft.Json;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class EmailSender : IEmailSender
    {
        private readonly IServiceBusPublisherFactory<Saga> _serviceBusPublisherFactory;
        /// <summary>
        /// When true, every call writes a system-log line with tenant, subject and recipients; the
        /// message body is left out of that line.
        /// </summary>
        private readonly bool _isDebugMode;
        private readonly IErrorLogger _errorLogger;

        public EmailSender(IServiceBusPublisherFactory<Saga> serviceBusPublisherFactory, bool isDebugMode, IErrorLogger errorLogger)
        {
            _serviceBusPublisherFactory = serviceBusPublisherFactory;
            _isDebugMode = isDebugMode;
            _errorLogger = errorLogger;
        }

        public async Task<string> SendEmail(string tenantCode,
                                  string subject, string content, string recipientsCSV
                                  , string emailServerUsername, string emailServerPassword
                                  , (string fileName, string contentType, string content)[]? attachments = null
                                  , string? fromName = null, string? fromEmailAddress = null)
        {
            // Logging runs before validation, so in debug mode even calls that are rejected below
            // are recorded.
            if (_isDebugMode)
            {
                _errorLogger.AddToSystemLog($"Method SendEmail(\"{tenantCode}\", \"{subject}\", (content), \"{recipientsCSV}\")", LogMetaData.Create(tenantCode));
            }

            // An empty tenant code is rejected like a null one, while recipients also reject
            // whitespace-only text; both cases throw ArgumentNullException.
            if (string.IsNullOrEmpty(tenantCode))
            {
                throw new ArgumentNullException(nameof(tenantCode));
            }

            if (string.IsNullOrWhiteSpace(recipientsCSV))
            {
                throw new ArgumentNullException(nameof(recipientsCSV));
            }

            // A null attachments array stays null instead of becoming empty, and each tuple keeps
            // its content exactly as given.
            EmailTaskAttachment[]? emailTaskAttachments = attachments?.Select(q => new EmailTaskAttachment
            {
                Attachment = q.content,
                AttachmentContentType = q.contentType,
                AttachmentFileName = q.fileName,
                AttachmentRepresentationType = EmailTaskAttachmentRepresentationType.Base64EncodedString
            })?.ToArray();

            var emailServerPasswordEncryptionKey = "<email-server-password-encryption-key>";

            // The saga is named NewEmail and holds one task named SendEmail; the server username,
            // password and key all travel inside the task parameters.
            var saga = new SagaBuilder().
                        CreateSaga("NewEmail", tenantCode)
                       .AddSendEmailTask(EmailTaskParameters.Create("SendEmail", tenantCode, null, recipientsCSV, subject, content
                                                                    , null, ""
                                                                    , "", fromName, fromEmailAddress, emailServerUsername, emailServerPassword
                                                                    , emailServerPasswordEncryptionKey
                                                                    , emailTaskAttachments))
                       .Build();

            // The publisher targets the known Email_Sender service, and the second argument is
            // passed as true.
            IMessagePublisher<Saga> messagePublisher = _serviceBusPublisherFactory.CreateMessagePublisher(KnownService.Email_Sender, true);

            // TypeNameHandling.All makes Newtonsoft write .NET type names into the JSON for every
            // object, so the receiving side can rebuild the concrete types.
            EnqueueTaskResponse response = await messagePublisher.EnqueueMessage(saga, TypeNameHandling.All);

            // A returned message only means enqueueing completed, not that the mail was delivered.
            return response.Message;
        }
    }
}

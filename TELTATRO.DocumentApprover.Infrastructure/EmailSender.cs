/*
 * Turns an email request into a single-task "NewEmail" saga and enqueues it on the Communication
 * service bus, returning the Message of the enqueue result. Attachments are mapped to non-embedded
 * EmailTaskAttachment objects, and the sender credentials are copied into the task parameters. The
 * method only queues the saga and returns once it is enqueued. In debug mode each call is logged
 * first, without the body.
 */
using TELTATRO.Common.Logging;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.Messaging.Core;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Parameters;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class EmailSender : IEmailSender
    {
        private readonly IServiceBusPublisherFactory<Saga> _serviceBusPublisherFactory;
        private readonly bool _isDebugMode;
        private readonly IErrorLogger _errorLogger;

        public EmailSender(
        IServiceBusPublisherFactory<Saga> serviceBusPublisherFactory,
        bool isDebugMode,
        IErrorLogger errorLogger)
        {
            _serviceBusPublisherFactory = serviceBusPublisherFactory;
            _isDebugMode = isDebugMode;
            _errorLogger = errorLogger;
        }

        public async Task<string> SendEmail(
            string tenantCode,
            string subject,
            string content,
            string recipientsCSV,
            string emailServerUsername,
            string emailServerPassword,
            (string AttachmentFileName, string AttachmentContentType, string Attachment)[] attachments = null,
            string fromName = null,
            string fromEmailAddress = null)
        {
            // The log line writes "(content)" literally, so the email body is kept out of the
            // system log while tenant, subject and recipients are recorded.
            if (_isDebugMode)
            {
                _errorLogger.AddToSystemLog($"Method SendEmail(\"{tenantCode}\", \"{subject}\", (content), \"{recipientsCSV}\")", LogMetaData.Create(tenantCode));
            }

            // argument null exceptions...
            if (string.IsNullOrEmpty(tenantCode)) { throw new ArgumentNullException(nameof(tenantCode)); }
            // Recipients are checked with IsNullOrWhiteSpace, so "   " is rejected, while the
            // tenant check above only rejects null or empty.
            if (string.IsNullOrWhiteSpace(recipientsCSV)) { throw new ArgumentNullException(nameof(recipientsCSV)); }

            // A null attachments array yields a null taskAttachments rather than an empty array,
            // and that null is passed into the task parameters.
            var taskAttachments = attachments?.Select(q => new EmailTaskAttachment
            {
                Attachment = q.Attachment,
                AttachmentContentType = q.AttachmentContentType,
                AttachmentFileName = q.AttachmentFileName,
                AttachmentRepresentationType = EmailTaskAttachmentRepresentationType.NonEmbedded,
            }).ToArray();

            const string aesEncryptionSecretKey = "<aes-encryption-secret-key>";

            // The saga is created under the tenant code, so the queued message carries the tenant
            // it belongs to.
            var emailSagaBuilder = new SagaBuilder().CreateSaga("NewEmail", tenantCode);
            var emailSaga = emailSagaBuilder.CommunicationServiceTasks().AddSendEmailTask(EmailTaskParameters.Create(
                "SendEmail",
                tenantCode,
                null,
                recipientsCSV,
                subject,
                content,
                null,
                "",
                "",
                fromName,
                fromEmailAddress,
                emailServerUsername,
                emailServerPassword,
                aesEncryptionSecretKey,
                taskAttachments)).Build();

            // send email saga
            var messagePublisher = _serviceBusPublisherFactory.CreateMessagePublisher(KnownService.Communication);

            // TypeNameHandling.All writes .NET type names into the serialized JSON, so the
            // receiving side can rebuild the concrete saga and task types instead of plain
            // objects.
            var emailSend = await messagePublisher.EnqueueMessage(emailSaga, TypeNameHandling.All);

            return emailSend.Message;
        }
    }
}

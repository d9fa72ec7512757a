using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.DataGenerator.Core.Common;
using TELTATRO.DataGenerator.Core.Generators;
using TELTATRO.DataGenerator.Core.Lorem;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.Core.TestSupport;
using System.Security.Principal;
using Microsoft.AspNetCore.Html;
using System.Diagnostics.CodeAnalysis;
using static TELTATRO.DataGenerator.Core.Generators.NaturalLanguageGenerator;
using TELTATRO.DocumentApprover.Core.Meta;

namespace TELTATRO.DocumentApprover.Core.Domain.Model {
    using DocumentReferenceParts;
    using TELTATRO.Common.ErrorHandling.Exceptions;
    using global::NodaTime;
    using TELTATRO.Data.Core.Dictionaries;
    using System.Globalization;
    using TELTATRO.DocumentApprover.Core.Services;
    using TELTATRO.DataGenerator.Core.Tables.Providers;
    public class DocumentReference :
        Aggregate,
        IHandleCommand<SendVerificationCode>,
        IHandleCommand<EnterVerificationCode>,
        IApplyEvent<VerificationCodeSent>,
        IApplyEvent<VerificationCodeAccepted>,
        IHandleCommand<ArchiveApprovalRequest>,
        IApplyEvent<ApprovalRequestArchived>,
        IHandleCommand<SendApprovalRequest>,
        IHandleCommand<ViewDocument>,
        IHandleCommand<ApproveDocument>,
        IHandleCommand<ApproveDocumentByReference>,
        IHandleCommand<ForwardApprovalRequest>,
        IApplyEvent<ApprovalConfirmationEmailSent>,
        IApplyEvent<DocumentApproved>,
        IApplyEvent<DocumentApprovedByReference>,
        IApplyEvent<ApprovalRequestForwarded> {
        internal static IDate Date { get; set; } = new DateWrapper();

        public IEnumerable<DomainEvent> Handle(SendVerificationCode c) {
            Customer? customer = GetCustomerByHashedCustomerEmail(c.HashService, c.HashedCustomerEmail);
            if (customer?.CustomerEmail == null || customer.CustomerEmail.Length < 3) {
                throw new SimpleFriendlyException(
                    "There was no CustomerEmail found for this request.", 
                    "Please make sure SendApprovalRequest was used to start this request.", 
                    null,
                    null,
                    (System.Collections.IDictionary)ObjectToDictionaryConverters.ToDictionary(c));
            }

            var verificationCode = c.VerificationCodeOverride ?? new NumericStringGenerator(6).GetNext();
            var emailContent = $"<html><p>Your verification code is: {verificationCode} </p>" + c.WhatToDoWithVerificationCodeEmailBlurb?.ToString() + "</html>";
            var sendResponse = Task.Run(async () => await SendEmail(
                c.EmailSender,
                c.TenantCode,
                c.VerificationCodeEmailSubject,
                emailContent,
                customer.CustomerEmail)).Result;
            VerificationCodeSent verificationCodeSent = new() {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = c.CreatedBy,
                VerificationCode = verificationCode,
                VerificationCodeExpirationDate = Date.UtcNow.AddDays(7),
                DeviceID = c.DeviceID,
                SenderResponseMessage = sendResponse
            };

            yield return verificationCodeSent;
            c.PubSub.Publish(verificationCodeSent);
        }

        internal Customer? GetCustomerByHashedCustomerEmail(IHashService hashService, string hashedCustomerEmail) {
            return Customers.FirstOrDefault(q =>
                 hashService.CheckStringHashIsValid(q.CustomerEmail, hashedCustomerEmail));
        }
        internal Approver? GetApproverByHashedCustomerEmail(IHashService hashService, string hashedCustomerEmail) {
            return ApprovedBy.FirstOrDefault(q =>
                 hashService.CheckStringHashIsValid(q.Email, hashedCustomerEmail));
        }

        public IEnumerable<DomainEvent> Handle(EnterVerificationCode c) {
            var storedCode = VerificationCodes.FirstOrDefault(q => q.Code == c.VerificationCode && q.DeviceID == c.DeviceID);
            var customer = GetCustomerByHashedCustomerEmail(c.HashService, c.HashedCustomerEmail);
            if (storedCode == null) {
                VerificationCodeRejected identityVerificationFailed = new() {
                    ID = Guid.NewGuid(),
                    AggregateID = c.AggregateID,
                    Created = Date.UtcNow,
                    CreatedBy = customer!.CustomerEmail,
                    DeviceID = c.DeviceID
                };
                yield return identityVerificationFailed;
                c.PubSub.Publish(identityVerificationFailed);
            } else if (storedCode.ExpirationDate < Date.UtcNow) {
                VerificationCodeExpired identityVerificationFailed = new() {
                    ID = Guid.NewGuid(),
                    AggregateID = c.AggregateID,
                    Created = Date.UtcNow,
                    CreatedBy = customer!.CustomerEmail,
                    DeviceID = c.DeviceID
                };
                yield return identityVerificationFailed;
                c.PubSub.Publish(identityVerificationFailed);
            } else {
                VerificationCodeAccepted verificationCodeAccepted = new() {
                    ID = Guid.NewGuid(),
                    AggregateID = c.AggregateID,
                    Created = Date.UtcNow,
                    CreatedBy = customer!.CustomerEmail,
                    DeviceID = c.DeviceID,
                    DocumentRevisionID = CurrentDocumentRevisionID
                };
                IdentityVerified identityVerified = new() {
                    ID = Guid.NewGuid(),
                    AggregateID = c.AggregateID,
                    Created = Date.UtcNow,
                    CreatedBy = customer!.CustomerEmail,
                    DeviceID = c.DeviceID
                };
                DocumentViewed documentViewed = new() {
                    ID = Guid.NewGuid(),
                    AggregateID = c.AggregateID,
                    Created = Date.UtcNow,
                    CreatedBy = customer!.CustomerEmail,
                    DeviceID = c.DeviceID
                };
                yield return verificationCodeAccepted;
                yield return identityVerified;
                yield return documentViewed;
                c.PubSub.Publish(verificationCodeAccepted);
                c.PubSub.Publish(identityVerified);
                c.PubSub.Publish(documentViewed);
            }
        }

        public void Apply(VerificationCodeSent e) {
            ProtectDocumentAccess(e.DeviceID, e.VerificationCode, e.VerificationCodeExpirationDate);
        }
        public void Apply(VerificationCodeAccepted e) {
        }
        public DocumentReference() : base() {
            VerificationCodes = new List<VerificationCode>();
            AdditionalInfo = new Dictionary<string, object>();
            Customers = new List<Customer>();
            ApprovedBy = new List<Approver>();
        }
        public bool IsApproved => ApprovedBy.Any();
        public IReadOnlyList<VerificationCode> VerificationCodes { get; private set; }
        public IReadOnlyList<Customer> Customers { get; internal set; }
        public IReadOnlyList<Approver> ApprovedBy { get; private set; }
        public string? ExternalSystemRecordID { get; private set; }
        public string? ExternalSystemRecordFriendlyID { get; private set; }
        [Obsolete("We do not store base64 anymore but we need that prop for backward compatibility")]
        public string? DocumentBase64 { get; private set; }
        public string? DocumentContentType { get; private set; }
        public Guid? CurrentDocumentRevisionID { get; internal set; }
        public string? DocumentURL { get; private set; }
        public bool IsPDFDocument => DocumentContentType == "application/pdf";
        public DateTime DateCreated { get; set; }
        public string? CreatedBy { get; set; }
        public bool IsArchived { get; private set; }
        public IReadOnlyDictionary<string, object> AdditionalInfo { get; private set; }

        public string? ApprovalTimezoneId { get; private set; }
        public string? ApprovalRequestInitiatorName { get; private set; }
        public string? ApprovalRequestInitiatorEmail { get; private set; }

        public IEnumerable<DomainEvent> Handle(ArchiveApprovalRequest c) {
            ApprovalRequestArchived archiveApproval = new() {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = c.CreatedBy
            };
            yield return archiveApproval;
        }

        public void Apply(ApprovalRequestArchived e) {
            IsArchived = true;
        }

        public void ProtectDocumentAccess(string deviceID, string verificationCode, DateTime expirationDate) {
            ((List<VerificationCode>)VerificationCodes).Add(new VerificationCode {
                DeviceID = deviceID,
                Code = verificationCode,
                ExpirationDate = expirationDate
            });
        }

        private async Task<string?> SendEmail(IEmailSender emailSender, 
            string? tenantCode,
            string emailSubject, 
            string emailContent, 
            string recipientsCSV,
            (string attachmentFilename, string contentType, string contentBase64)[]? attachments = null,
            string? fromName = null, 
            string? fromAddress = null) {
            var sendResponse = await emailSender.SendEmail(tenantCode?.Trim(),
                            emailSubject,
                            emailContent!,
                            toCsv: recipientsCSV,
                            attachments: attachments,
                            fromName: fromName,
                            fromAddress: fromAddress);
            return sendResponse;
        }

        public IEnumerable<DomainEvent> Handle(SendApprovalRequest c) {
            string? normalizedInitiatorEmail = c.ApprovalRequestInitiatorEmail?.Trim();
            string? normalizedInitiatorName = c.ApprovalRequestInitiatorName?.Trim();
            var emailSenderResposne = Task.Run(async () => await SendEmail(c.EmailSender,
                c.TenantCode,
                c.ApprovalRequestEmailSubject,
                c.ApprovalRequestEmailContent,
                c.CustomerEmail,
                fromName: normalizedInitiatorName,
                fromAddress: normalizedInitiatorEmail)).Result;
            ApprovalConfirmationEmailSent confirmEmailSent = new() {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = c.ApprovalRequestInitiatorUsername,
                CustomerID = c.CustomerID,
                CustomerFriendlyID = c.CustomerFriendlyID,
                CustomerEmail = c.CustomerEmail,
                CustomerName = c.CustomerName,
                ExternalSystemRecordID = c.ExternalSystemRecordID,
                ExternalSystemRecordFriendlyID = c.ExternalSystemRecordFriendlyID,
                SenderResponseMessage = emailSenderResposne,
                ApprovalTimeZoneId = c.ApprovalTimeZone!.Id,
                ApprovalRequestInitiatorEmail = normalizedInitiatorEmail,
                ApprovalRequestInitiatorName = normalizedInitiatorName,
                DocumentRevisionID = c.DocumentRevisionID,
                DocumentForApproval = new RemoteFile {
                    ContentType = c.DocumentContentType,
                    Name = "DocumentForApproval.pdf",
                    URL = c.DocumentURI.AbsoluteUri
                }
            };

            yield return confirmEmailSent;
            c.PubSub.Publish(confirmEmailSent);


        }

        public IEnumerable<DomainEvent> Handle(ForwardApprovalRequest c) {
            var emailSenderResposne = Task.Run(async () => await SendEmail(c.EmailSender,
                c.TenantCode,
                c.ApprovalRequestEmailSubject,
                c.ApprovalRequestEmailContent,
                c.ToCustomerEmail,
                fromName: ApprovalRequestInitiatorName,
                fromAddress: ApprovalRequestInitiatorEmail)).Result;
            ApprovalRequestForwarded confirmEmailSent = new() {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = c.FromCustomerEmail,
                FromCustomerEmail = c.FromCustomerEmail,
                ToCustomerEmail = c.ToCustomerEmail,
                ToCustomerName = c.ToCustomerName,
                SenderResponseMessage = emailSenderResposne,
                UsedEmailFromName = ApprovalRequestInitiatorName,
                UsedEmailFromAddress = ApprovalRequestInitiatorEmail
            };

            yield return confirmEmailSent;
        }

        public void Apply(ApprovalConfirmationEmailSent e) {
            var customer = new Customer(e.CustomerEmail) {
                CustomerFriendlyID = e.CustomerFriendlyID,
                CustomerID = e.CustomerID,
                CustomerName = e.CustomerName
            };
            ((List<Customer>)Customers).Add(customer);
            if (e.DocumentBase64 == null) {
                DocumentContentType = e.DocumentForApproval.ContentType;
                DocumentURL = e.DocumentForApproval.URL;
            } else {
                DocumentContentType = e.DocumentContentType;
                DocumentBase64 = e.DocumentBase64;
            }
            CurrentDocumentRevisionID = e.DocumentRevisionID;
            ExternalSystemRecordID = e.ExternalSystemRecordID;
            ExternalSystemRecordFriendlyID = e.ExternalSystemRecordFriendlyID;
            ApprovalTimezoneId = e.ApprovalTimeZoneId;
            ApprovalRequestInitiatorName = e.ApprovalRequestInitiatorName;
            ApprovalRequestInitiatorEmail = e.ApprovalRequestInitiatorEmail;
            VerificationCodes = new List<VerificationCode>();
            IsArchived = false;
            ApprovedBy = new List<Approver>();
            DateCreated = e.Created;
            CreatedBy = e.CreatedBy;

        }

        public IEnumerable<DomainEvent> Handle(ViewDocument c) {
            var customer = GetCustomerByHashedCustomerEmail(c.HashService, c.HashedCustomerEmail);
            if (customer?.CustomerEmail == null || customer.CustomerEmail.Length < 3) {
                throw new SimpleFriendlyException(
                    "There was no CustomerEmail found for this request.",
                    "Please make sure SendApprovalRequest was used to start this request.");
            }
            if (c.IdentityVerificationAlreadyCompleted) {
                IdentityVerified identityVerifiedEvent = new() {
                    ID = Guid.NewGuid(),
                    AggregateID = c.AggregateID,
                    Created = Date.UtcNow,
                    CreatedBy = customer.CustomerEmail,
                    DeviceID = c.DeviceID
                };
                DocumentViewed documentViewed = new() {
                    ID = Guid.NewGuid(),
                    AggregateID = c.AggregateID,
                    Created = Date.UtcNow,
                    CreatedBy = customer.CustomerEmail,
                    DeviceID = c.DeviceID
                };
                yield return identityVerifiedEvent;
                yield return documentViewed;
                c.PubSub.Publish(identityVerifiedEvent);
                c.PubSub.Publish(documentViewed);
            } else {
                TriedToAccessDocumentWithoutVerification identityVerificationFailed = new() {
                    ID = Guid.NewGuid(),
                    AggregateID = c.AggregateID,
                    Created = Date.UtcNow,
                    CreatedBy = customer.CustomerEmail,
                    DeviceID = c.DeviceID
                };
                yield return identityVerificationFailed;
                c.PubSub.Publish(identityVerificationFailed);

                if (!TestIfVerificationCodeAlreadySent(c.DeviceID)) { 

                    foreach (var ev in SendVerificationCode(c.EmailSender,
                        c.TenantCode,
                        c.AggregateID,
                        customer,
                        c.VerificationCodeOverride,
                        c.WhatToDoWithVerificationCodeEmailBlurb,
                        c.VerificationCodeEmailSubject,
                        c.DeviceID)) {
                        yield return ev;
                        c.PubSub.Publish(ev);
                    }
                }
            }
        }

        private bool TestIfVerificationCodeAlreadySent(string deviceID) {
            return VerificationCodes.Any(q => q.DeviceID == deviceID && q.ExpirationDate > Date.UtcNow);
        }

        private IEnumerable<DomainEvent> SendVerificationCode(IEmailSender emailSender, 
            string? tenantCode, Guid aggregateID,
            Customer recipient, string? verificationCodeOverride, 
            HtmlString? whatToDoWithVerificationCodeEmailBlurb,
            string verificationCodeEmailSubject, string deviceID) {
            var verificationCode = verificationCodeOverride ?? new NumericStringGenerator(6).GetNext();
            var emailContent = $"<html><p>Your verification code is: {verificationCode} </p>" + whatToDoWithVerificationCodeEmailBlurb?.ToString() + "</html>";
            var sendResponse = Task.Run(async () => await SendEmail(emailSender,
                tenantCode,
                verificationCodeEmailSubject,
                emailContent,
                recipient.CustomerEmail)).Result;
            VerificationCodeSent verificationCodeSent = new() {
                ID = Guid.NewGuid(),
                AggregateID = aggregateID,
                Created = Date.UtcNow,
                CreatedBy = recipient.CustomerEmail,
                VerificationCode = verificationCode,
                VerificationCodeExpirationDate = Date.UtcNow.AddDays(7),
                DeviceID = deviceID,
                SenderResponseMessage = sendResponse
            };
            yield return verificationCodeSent;

        }

        public IEnumerable<DomainEvent> Handle(ApproveDocument c) {
            if (IsArchived) {
                yield break;
            }
            var customer = GetCustomerByHashedCustomerEmail(c.HashService, c.HashedCustomerEmail);
            var approvedDocumentBytes = ApplyTimestampToCurrentDocument(
                    c.PDFService,
                    c.ApproverName,
                    customer!.CustomerEmail,
                    c.CustomDocumentTimestampGeneratorFunc);
            var docBase64WithTimestamp = Convert.ToBase64String(approvedDocumentBytes);
            Uri approvalURI = Task.Run(async () => await c.ApprovalRequestFileStorage.StoreFile(AggregateID, $"Approval{Date.UtcNow:yyyyMMddhhss}.pdf", approvedDocumentBytes)).Result;
            if(!(string.IsNullOrWhiteSpace(c.DocumentApprovedEmailConfirmationSubject) || string.IsNullOrWhiteSpace(c.DocumentApprovedEmailConfirmationContent))) {
                var _ = Task.Run(async () => await SendEmail(c.EmailSender,
                    c.TenantCode,
                    c.DocumentApprovedEmailConfirmationSubject,
                    c.DocumentApprovedEmailConfirmationContent,
                    customer.CustomerEmail,
                    attachments: [("Approval.pdf", "application/pdf", docBase64WithTimestamp)])).Result;
            }
            DocumentApproved documentApproved = new() {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = customer!.CustomerEmail,
                CustomerEmail = customer.CustomerEmail,
                ApproverName = c.ApproverName,
                DeviceID = c.DeviceID,
                AdditionalDocumentInfo = c.AdditionalDocumentInfo,
                ApproverIdentitySubject = c.ApproverIdentitySubject,
                AuthenticationMethod = c.AuthenticationMethod,
                ApprovedDocument = new RemoteFile {
                    ContentType = "application/pdf",
                    Name = "Approval.pdf",
                    URL = approvalURI.AbsoluteUri
                }
            };
            yield return documentApproved;
            c.PubSub.Publish(documentApproved);
        }

        private byte[] ApplyTimestampToCurrentDocument(IPDFService pdfService, 
            string approverName, 
            string approverEmail, 
            Func<(string approverName, string approverEmail, ZonedDateTime localDate), string>? customDocumentTimestampGeneratorFunc) {
            byte[] documentBytes = Task.Run(GetDocumentBytes).Result;
            if (IsPDFDocument) {
                var timeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(ApprovalTimezoneId!) ?? DateTimeZone.Utc;
                var now = Instant.FromDateTimeUtc(DateTime.UtcNow).InZone(timeZone);
                string approvalTimestampText = customDocumentTimestampGeneratorFunc == null 
                    ? DefaultDocumentTimestampGeneratorFunc(approverName, approverEmail, now)
                    : customDocumentTimestampGeneratorFunc.Invoke((approverName, approverEmail, now));
                return pdfService.AddPDFFooter(documentBytes, approvalTimestampText, pdfInfo => (pdfInfo.width, 0));
            }
            else {
                return documentBytes;
            }
        }

        public async Task<byte[]> GetDocumentBytes() {
            if (DocumentBase64 == null) {
                using HttpClient client = new();
                using HttpResponseMessage response = await client.GetAsync(DocumentURL);
                return await response.Content.ReadAsByteArrayAsync();

            }
            return Convert.FromBase64String(DocumentBase64);
        }

        private string DefaultDocumentTimestampGeneratorFunc(string approverName, string approverEmail, ZonedDateTime localDate) {
            return @$"Approved {localDate.ToString("MM'/'dd'/'uuuu HH':'mm", new CultureInfo("en-US"))} By {approverName} ({approverEmail})";
        }

        public IEnumerable<DomainEvent> Handle(ApproveDocumentByReference c) {
            if (string.IsNullOrWhiteSpace(c.CreatedBy)) {
                throw new SimpleFriendlyException(
                    "A staff identity is required to record an approval by reference.",
                    "Please sign in before recording this approval.");
            }
            if (IsApproved) {
                throw new SimpleFriendlyException(
                    "This document has already been approved.",
                    "This document was already approved and cannot be approved again.");
            }
            var source = Task.Run(async () =>
                await c.DocumentReferenceRepository.GetDocument(c.TenantCode, c.SourceApprovalID, default)
            ).Result;

            if (!source!.IsApproved) {
                throw new SimpleFriendlyException(
                    $"The referenced approval '{c.SourceApprovalID}' has not been approved.",
                    "The source document must be approved before its approval can be reused.");
            }
            var bindExternalSystemRecord = string.IsNullOrWhiteSpace(ExternalSystemRecordID);
            DocumentApprovedByReference approved = new() {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = c.CreatedBy,
                AuthenticationMethod = ApprovalAuthenticationMethod.StaffByReference,
                SourceApprovalID = c.SourceApprovalID,
                SourceReferenceFriendlyID = c.SourceReferenceFriendlyID,
                DocumentRevisionID = CurrentDocumentRevisionID ?? c.DocumentRevisionID,
                ExternalSystemRecordID = bindExternalSystemRecord ? c.ExternalSystemRecordID : null,
                ExternalSystemRecordFriendlyID = bindExternalSystemRecord ? c.ExternalSystemRecordFriendlyID : null
            };
            yield return approved;
        }

        public void Apply(DocumentApprovedByReference e) {
            if (DateCreated == default) {
                DateCreated = e.Created;
            }
            if (CreatedBy == null) {
                CreatedBy = e.CreatedBy;
            }
            if (e.ExternalSystemRecordID != null) {
                ExternalSystemRecordID = e.ExternalSystemRecordID;
            }
            if (e.ExternalSystemRecordFriendlyID != null) {
                ExternalSystemRecordFriendlyID = e.ExternalSystemRecordFriendlyID;
            }
            if (e.DocumentRevisionID.HasValue) {
                CurrentDocumentRevisionID = e.DocumentRevisionID;
            }
            ((List<Approver>)ApprovedBy).Add(new Approver(e.CreatedBy, e.CreatedBy));
        }

        public void Apply(DocumentApproved e) {
            ((List<Approver>)ApprovedBy).Add(new Approver(e.CustomerEmail, e.ApproverName));
            if (e.DocumentBase64WithApprovalTimestamp == null) {
                DocumentURL = e.ApprovedDocument.URL;
                DocumentContentType = e.ApprovedDocument.ContentType;
            } else {
                DocumentBase64 = e.DocumentBase64WithApprovalTimestamp;
            }
            foreach (var kvp in e.AdditionalDocumentInfo ?? new Dictionary<string, object>()) {
                ((Dictionary<string, object>)AdditionalInfo)[kvp.Key] = kvp.Value;
            }
        }

        public void Apply(ApprovalRequestForwarded e) {
            var customer = Customers.FirstOrDefault(q => q.CustomerEmail.Equals(e.FromCustomerEmail, StringComparison.OrdinalIgnoreCase));
            if (customer != null) {
                customer.CustomerName = e.ToCustomerName;
                customer.CustomerEmail = e.ToCustomerEmail;
            }
        }
    }
}

/*
 * Holds one document approval request as an event-sourced aggregate: each Handle method reads the
 * current state, sends any e-mail through the command's IEmailSender, and yields domain events
 * (most also published on the command's PubSub), while the matching Apply methods fold those
 * events back into state. ApprovalConfirmationEmailSent starts or restarts a request and resets
 * codes, counters, forwards and approvals. Verification codes are kept per device, and are gated
 * by per-device rejection counts and per-e-mail send times. Handlers only read state, so every
 * limit they enforce depends on Apply having run for all earlier events on this instance.
 */
namespace TELTATRO.DocumentApprover.Core.Domain.Model;

using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.DataGenerator.Core.Generators;
using Commands;
using Events;
using Microsoft.AspNetCore.Html;
using Newtonsoft.Json.Linq;
using NodaTime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Model.DocumentReferenceParts;
using TestSupport;
using Services;

/// <summary>
/// The private counters below are filled only by Apply methods here, so their contents follow
/// entirely from the events applied to this instance. Handlers are iterators, so their checks and
/// e-mail sends run only when the returned sequence is enumerated.
/// </summary>
public class DocumentReference
    : Aggregate
    , IHandleCommand<SendVerificationCode>
    , IHandleCommand<EnterVerificationCode>
    , IApplyEvent<VerificationCodeSent>
    , IApplyEvent<VerificationCodeAccepted>
    , IApplyEvent<VerificationCodeRejected>
    , IHandleCommand<ArchiveApprovalRequest>
    , IApplyEvent<ApprovalRequestArchived>
    , IHandleCommand<SendApprovalRequest>
    , IHandleCommand<ViewDocument>
    , IHandleCommand<ApproveDocument>
    , IHandleCommand<ApproveDocumentByReference>
    , IHandleCommand<ApproveDocumentOnBehalf>
    , IHandleCommand<ForwardApprovalRequest>
    , IApplyEvent<ApprovalConfirmationEmailSent>
    , IApplyEvent<DocumentApproved>
    , IApplyEvent<DocumentApprovedByReference>
    , IApplyEvent<DocumentApprovedOnBehalf>
    , IApplyEvent<ApprovalRequestForwarded>
{
    /// <summary>
    /// A device whose rejection count reaches this value is locked: EnterVerificationCode stops
    /// looking up codes for it and ViewDocument treats its stored code as unusable, until a new
    /// VerificationCodeSent for that device resets the count.
    /// </summary>
    private const int MaxRejectedVerificationCodesPerDevice = 5;
    /// <summary>
    /// Compared against the sends inside the last hour for one customer e-mail;
    /// RememberVerificationCodeSendTime also caps each list at this many entries, because older
    /// entries can never change the outcome of the check.
    /// </summary>
    private const int MaxVerificationCodeEmailsPerCustomerPerHour = 5;
    /// <summary>
    /// Same scheme as the e-mail limit, but counted for the whole document: all forwards share one
    /// list, whoever sends or receives them.
    /// </summary>
    private const int MaxApprovalRequestForwardsPerDocumentPerHour = 5;
    private static readonly TimeSpan HourlyEmailLimitWindow;

    /// <summary>
    /// Date is static, so one clock is shared by every instance; replacing it moves the code expiry
    /// checks and the hourly windows for all aggregates at once.
    /// </summary>
    static DocumentReference()
    {
        HourlyEmailLimitWindow = TimeSpan.FromHours(1);
        Date = new DateWrapper();
    }

    /// <summary>
    /// The internal setter lets code in the same assembly replace the clock with any IDate.
    /// </summary>
    internal static IDate Date { get; set; }

    /// <summary>
    /// Looks up the customer by hashed e-mail, enforces the hourly send limit, e-mails a code and
    /// yields one VerificationCodeSent. The event is published only when the caller resumes
    /// enumeration after the yield, so a consumer that stops after the first item never publishes
    /// it.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(SendVerificationCode c)
    {
        var recipient = GetCustomerByHashedCustomerEmail(c.HashService, c.HashedCustomerEmail);

        // A missing match and an e-mail shorter than three characters both end the request here,
        // before the limit check and before any e-mail is sent.
        if (recipient?.CustomerEmail == null || recipient.CustomerEmail.Length < 3)
        {
            // The command's properties are turned into a dictionary and attached to the exception
            // as debugging info.
            var debuggingInfo = ObjectToDictionaryConverters.ToDictionary(c, false) as IDictionary;
            throw new SimpleFriendlyException("There was no CustomerEmail found for this request.",
                                              "Please make sure SendApprovalRequest was used to start this request.",
                                              exceptionDebuggingInfoDictionary: debuggingInfo);
        }

        // Counts only the sends of the last hour: with five sends between 10:00 and 10:40, a
        // request at 10:50 is refused; at 11:01 the 10:00 send is 61 minutes old and drops out,
        // four remain, and sending is allowed.
        if (IsVerificationCodeSendLimitReached(recipient.CustomerEmail))
        {
            throw new SimpleFriendlyException(
                "Five verification code emails were already sent to this customer email for this document within the last hour.",
                "Too many verification codes were requested. Try again in an hour.");
        }

        // A supplied override is used as it stands; otherwise a new six-character numeric string
        // is generated.
        var verificationCode = c.VerificationCodeOverride
            ?? new NumericStringGenerator(6).GetNext();

        var emailContent = $"<html><p>Your verification code is: {verificationCode} </p>{c.WhatToDoWithVerificationCodeEmailBlurb}</html>";

        // Blocks until the send finishes; the sender's response text is stored on the event.
        var sendResponse = Task.Run(async () => await SendEmail(c.EmailSender,
                                                                c.TenantCode,
                                                                c.VerificationCodeEmailSubject,
                                                                emailContent,
                                                                recipient.CustomerEmail)).Result;

        // The code expires seven days from now by the shared clock; applying this event replaces
        // every earlier code for the same device and clears its rejection count.
        var verificationCodeSent = new VerificationCodeSent
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            Created = Date.UtcNow,
            CreatedBy = c.CreatedBy,
            VerificationCode = verificationCode,
            VerificationCodeExpirationDate = Date.UtcNow.AddDays(7),
            DeviceID = c.DeviceID,
            SenderResponseMessage = sendResponse,
            CustomerEmail = recipient.CustomerEmail
        };

        yield return verificationCodeSent;

        c.PubSub.Publish(verificationCodeSent);
    }

    internal Customer? GetCustomerByHashedCustomerEmail(IHashService hashService, string? hashedCustomerEmail)
    {
        return Customers.FirstOrDefault(q => hashService.CheckStringHashIsValid(q.CustomerEmail, hashedCustomerEmail));
    }

    internal Approver? GetApproverByHashedCustomerEmail(IHashService hashService, string? hashedCustomerEmail)
    {
        return ApprovedBy.FirstOrDefault(q => hashService.CheckStringHashIsValid(q.Email, hashedCustomerEmail));
    }

    /// <summary>
    /// Yields exactly one rejection, one expiry, or, on success, three events in a fixed order:
    /// accepted, identity verified, document viewed. Codes match on both value and device ID, so a
    /// correct code entered from a different device counts as a rejection for that device.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(EnterVerificationCode c)
    {
        // Once the device is locked the lookup is skipped, so even the right code is rejected and
        // NewCodeRequired stays true.
        var isVerificationLocked = IsVerificationLocked(c.DeviceID);

        // It is a bad code when it's not there
        var matchingVerificationCode = isVerificationLocked
                                        ? null
                                        : VerificationCodes.FirstOrDefault(q => q.Code == c.VerificationCode && q.DeviceID == c.DeviceID);

        // The matched customer's e-mail becomes CreatedBy on every event yielded below.
        var recipient = GetCustomerByHashedCustomerEmail(c.HashService, c.HashedCustomerEmail);

        if (recipient == null)
        {
            throw new SimpleFriendlyException("There was no CustomerEmail found for this request.",
                                              "Please make sure SendApprovalRequest was used to start this request.");
        }

        if (matchingVerificationCode == null)
        {
            // NewCodeRequired reports whether this rejection locks the device: with four earlier
            // rejections, 4 + 1 >= 5 is true, so the fifth wrong code already reports it, and
            // applying this event then raises the stored count to 5.
            var identityVerificationFailed = new VerificationCodeRejected
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = recipient.CustomerEmail,
                DeviceID = c.DeviceID,
                NewCodeRequired = isVerificationLocked ||
                                  RejectedVerificationCodeCount(c.DeviceID) + 1 >= MaxRejectedVerificationCodesPerDevice
            };

            yield return identityVerificationFailed;
            c.PubSub.Publish(identityVerificationFailed);
        }
        else if (matchingVerificationCode.ExpirationDate < Date.UtcNow)
        {
            // An expired code does not raise the rejection count, which only
            // Apply(VerificationCodeRejected) increments here; the expired code stays stored until
            // the next send for the device replaces it.
            var identityVerificationFailed = new VerificationCodeExpired
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = recipient.CustomerEmail,
                DeviceID = c.DeviceID
            };

            yield return identityVerificationFailed;
            c.PubSub.Publish(identityVerificationFailed);
        }
        else
        {
            // Records which document revision the accepted code unlocked, taken from the current
            // state.
            var verificationCodeAccepted = new VerificationCodeAccepted
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = recipient.CustomerEmail,
                DeviceID = c.DeviceID,
                DocumentRevisionID = CurrentDocumentRevisionID
            };
            var identityVerified = new IdentityVerified
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = recipient.CustomerEmail,
                DeviceID = c.DeviceID
            };
            var documentViewed = new DocumentViewed
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = recipient.CustomerEmail,
                DeviceID = c.DeviceID
            };

            yield return verificationCodeAccepted;
            yield return identityVerified;
            yield return documentViewed;

            // Published in the same order as yielded, and only once enumeration runs past the last
            // yield.
            c.PubSub.Publish(verificationCodeAccepted);
            c.PubSub.Publish(identityVerified);
            c.PubSub.Publish(documentViewed);
        }

    }

    /// <summary>
    /// Replaces the device's earlier codes with the new one and clears its rejection count, which
    /// is what unlocks a locked device. The send time is filed under CustomerEmail, falling back to
    /// CreatedBy for events that carry no CustomerEmail.
    /// </summary>
    public void Apply(VerificationCodeSent e)
    {
        ((List<VerificationCode>)VerificationCodes).RemoveAll(q => q.DeviceID == e.DeviceID);
        _rejectedVerificationCodeCounts.Remove(VerificationDeviceKey(e.DeviceID));
        RememberVerificationCodeSendTime(e.CustomerEmail ?? e.CreatedBy, e.Created);
        ProtectDocumentAccess(e.DeviceID, e.VerificationCode, e.VerificationCodeExpirationDate);
    }

    /// <summary>
    /// Accepting a code changes no state: the code stays usable on that device until it expires or
    /// a new send replaces it.
    /// </summary>
    public void Apply(VerificationCodeAccepted e)
    {
    }

    /// <summary>
    /// A missing key starts from 0, so the first rejection stores 1; a null device ID is counted
    /// under the empty-string key.
    /// </summary>
    public void Apply(VerificationCodeRejected e)
    {
        var key = VerificationDeviceKey(e.DeviceID);
        _rejectedVerificationCodeCounts[key] = _rejectedVerificationCodeCounts.GetValueOrDefault(key) + 1;
    }

    /// <summary>
    /// Keeps at most five times per e-mail by dropping the oldest after each add, e.g. a sixth send
    /// at 10:50 removes the 10:00 entry, which is enough because the limit check never needs more
    /// than five entries.
    /// </summary>
    private void RememberVerificationCodeSendTime(string customerEmail, DateTime sentAt)
    {
        // A null e-mail is filed under the empty string, the same key
        // IsVerificationCodeSendLimitReached uses for null.
        var key = customerEmail ?? string.Empty;

        if (!_verificationCodeSendTimes.TryGetValue(key, out var times))
        {
            times = new List<DateTime>();
            _verificationCodeSendTimes[key] = times;
        }

        times.Add(sentAt);

        if (times.Count > MaxVerificationCodeEmailsPerCustomerPerHour)
        {
            times.Remove(times.Min());
        }
    }

    /// <summary>
    /// Carries a forwarded customer's send history over to the new address, so the hourly limit
    /// follows the customer record rather than starting fresh for the new e-mail.
    /// </summary>
    private void MoveVerificationCodeSendTimes(string? fromEmail, string? toEmail)
    {
        // Addresses differing only in case already share one entry, because the dictionary ignores
        // case, so nothing moves; with no history under fromEmail there is nothing to move either.
        if (string.Equals(fromEmail, toEmail, StringComparison.OrdinalIgnoreCase)
            || !_verificationCodeSendTimes.Remove(fromEmail!, out var times))
        {
            return;
        }

        // Merged one by one through RememberVerificationCodeSendTime, so if the target already had
        // times the combined list is trimmed back to the newest five.
        foreach (var sentAt in times)
        {
            RememberVerificationCodeSendTime(toEmail!, sentAt);
        }
    }

    /// <summary>
    /// An e-mail with no recorded sends is never limited.
    /// </summary>
    private bool IsVerificationCodeSendLimitReached(string customerEmail)
    {
        if (!_verificationCodeSendTimes.TryGetValue(customerEmail ?? string.Empty, out var times))
        {
            return false;
        }

        return CountSentWithinWindow(times) >= MaxVerificationCodeEmailsPerCustomerPerHour;
    }

    /// <summary>
    /// Strictly less than one hour: a send exactly 60 minutes old no longer counts; a time later
    /// than now counts, because its difference is negative.
    /// </summary>
    private static int CountSentWithinWindow(List<DateTime> times)
    {
        var now = Date.UtcNow;
        return times.Count(q => now - q < HourlyEmailLimitWindow);
    }

    /// <summary>
    /// Same trimming as the e-mail send times: after each add, only the newest five forward times
    /// are kept.
    /// </summary>
    private void RememberApprovalRequestForwardTime(DateTime forwardedAt)
    {
        _approvalRequestForwardTimes.Add(forwardedAt);

        if (_approvalRequestForwardTimes.Count > MaxApprovalRequestForwardsPerDocumentPerHour)
        {
            _approvalRequestForwardTimes.Remove(_approvalRequestForwardTimes.Min());
        }
    }

    /// <summary>
    /// Per document, not per recipient; five forwards to five different people within the hour
    /// block a sixth.
    /// </summary>
    private bool IsApprovalRequestForwardLimitReached()
    {
        return CountSentWithinWindow(_approvalRequestForwardTimes) >= MaxApprovalRequestForwardsPerDocumentPerHour;
    }

    /// <summary>
    /// Maps null to the empty string so a null device still has a dictionary key.
    /// </summary>
    private static string VerificationDeviceKey(string? deviceID)
    {
        return deviceID ?? string.Empty;
    }

    /// <summary>
    /// An unseen device has a count of 0.
    /// </summary>
    private int RejectedVerificationCodeCount(string? deviceID)
    {
        return _rejectedVerificationCodeCounts.GetValueOrDefault(VerificationDeviceKey(deviceID));
    }

    /// <summary>
    /// True from the fifth rejection until a new code is sent to that device or a new approval
    /// request restarts the aggregate.
    /// </summary>
    private bool IsVerificationLocked(string? deviceID)
    {
        return RejectedVerificationCodeCount(deviceID) >= MaxRejectedVerificationCodesPerDevice;
    }

    /// <summary>
    /// Rejected-code counts per device key; cleared for one device by a new code and entirely by a
    /// new approval request.
    /// </summary>
    private readonly Dictionary<string, int> _rejectedVerificationCodeCounts = new Dictionary<string, int>();

    /// <summary>
    /// Forward times for this document, newest five kept, cleared by a new approval request.
    /// </summary>
    private readonly List<DateTime> _approvalRequestForwardTimes = new List<DateTime>();

    /// <summary>
    /// Send times per customer e-mail, compared case-insensitively so differently cased forms of
    /// one address share one limit.
    /// </summary>
    private readonly Dictionary<string, List<DateTime>> _verificationCodeSendTimes = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The collections start as concrete List and Dictionary instances because the Apply methods
    /// cast the read-only views back to those types to change them; any other type assigned to
    /// these properties would make those casts throw.
    /// </summary>
    public DocumentReference()
    {
        VerificationCodes = new List<VerificationCode>();
        AdditionalInfo = new Dictionary<string, object>();
        Customers = new List<Customer>();
        ApprovedBy = new List<Approver>();
    }

    /// <summary>
    /// Any approver counts, whether the customer approved or staff recorded the approval.
    /// </summary>
    public bool IsApproved => ApprovedBy.Any();

    public IReadOnlyList<VerificationCode> VerificationCodes { get; private set; }

    /// <summary>
    /// The setter is internal, so code in the same assembly can replace the whole list; Apply
    /// methods add to it or readdress entries in place.
    /// </summary>
    public IReadOnlyList<Customer> Customers { get; internal set; }

    public IReadOnlyList<Approver> ApprovedBy { get; private set; }

    public string? ExternalSystemRecordID { get; private set; }

    public string? ExternalSystemRecordFriendlyID { get; private set; }

    /// <summary>
    /// Filled only from events that carry inline content; whenever it is non-null, GetDocumentBytes
    /// returns it instead of reading DocumentURL.
    /// </summary>
    [Obsolete("We do not store base64 anymore but we need that prop for backward compatibility")]
    public string? DocumentBase64 { get; private set; }

    public string? DocumentContentType { get; private set; }

    /// <summary>
    /// Set by each approval request, and by a staff approval when its event carries a revision.
    /// </summary>
    public Guid? CurrentDocumentRevisionID { get; internal set; }

    public string? DocumentURL { get; private set; }

    /// <summary>
    /// Exact, case-sensitive comparison: a content type with parameters appended is not treated as
    /// PDF, so no timestamp is stamped on it.
    /// </summary>
    public bool IsPDFDocument => DocumentContentType == "application/pdf";

    /// <summary>
    /// Set by each approval request; staff approvals fill it only while it still holds the default
    /// value.
    /// </summary>
    public DateTime DateCreated { get; set; }

    public string? CreatedBy { get; set; }

    /// <summary>
    /// Set by archiving and cleared by a new approval request; while set, a customer
    /// ApproveDocument yields no events.
    /// </summary>
    public bool IsArchived { get; private set; }

    /// <summary>
    /// Holds extra info merged from customer approvals, plus the ApprovedOnBehalf entry written by
    /// on-behalf staff approvals.
    /// </summary>
    public IReadOnlyDictionary<string, object> AdditionalInfo { get; private set; }

    /// <summary>
    /// Tzdb zone ID used for the local approval time in the PDF timestamp; an ID Tzdb does not know
    /// falls back to UTC.
    /// </summary>
    public string? ApprovalTimezoneId { get; private set; }

    /// <summary>
    /// The initiator's name and address are reused as the sender when the request is forwarded.
    /// </summary>
    public string? ApprovalRequestInitiatorName { get; private set; }

    public string? ApprovalRequestInitiatorEmail { get; private set; }

    /// <summary>
    /// Archives without checking state, so an archived or approved request can be archived again;
    /// no e-mail is sent and nothing is published.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(ArchiveApprovalRequest c)
    {
        var approvalRequestArchived = new ApprovalRequestArchived
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            Created = Date.UtcNow,
            CreatedBy = c.CreatedBy,
        };

        yield return approvalRequestArchived;

    }

    public void Apply(ApprovalRequestArchived e)
    {
        IsArchived = true;
    }

    /// <summary>
    /// Appends only; removing the device's older codes happens in Apply(VerificationCodeSent), just
    /// before it calls this.
    /// </summary>
    public void ProtectDocumentAccess(string deviceID, string verificationCode, DateTime expirationDate)
    {
        ((List<VerificationCode>)VerificationCodes).Add(new VerificationCode() { DeviceID = deviceID, Code = verificationCode, ExpirationDate = expirationDate });
    }

    /// <summary>
    /// Trims the tenant code, passes everything else through, and returns the sender's response
    /// text, which the events store.
    /// </summary>
    private async Task<string> SendEmail(IEmailSender emailSender, string? tenantCode, string emailSubject, string emailContent, string? recipientsCSV,
        (string fileName, string fileContentType, string base64FileContent)[]? attachments = null, string? fromName = null, string? fromAddress = null)
    {
        return await emailSender.SendEmail(tenantCode?.Trim(), emailSubject, emailContent,
                                           recipientsCSV,
                                           attachments: attachments,
                                           fromName: fromName,
                                           fromEmailAddress: fromAddress);
    }

    /// <summary>
    /// Sends the request e-mail from the initiator's name and address and yields
    /// ApprovalConfirmationEmailSent, whose Apply restarts the aggregate. No archive, approval or
    /// rate check runs here, so a second request clears earlier approvals and limits.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(SendApprovalRequest c)
    {
        // Trimmed once, so the sent e-mail and the stored initiator values are the same strings.
        var normalizedInitiatorEmail = c.ApprovalRequestInitiatorEmail?.Trim();
        var normalizedInitiatorName = c.ApprovalRequestInitiatorName?.Trim();

        var sendResponse = Task.Run(async () => await SendEmail(c.EmailSender,
                                                                c.TenantCode,
                                                                c.ApprovalRequestEmailSubject,
                                                                c.ApprovalRequestEmailContent,
                                                                c.CustomerEmail,
                                                                fromName: normalizedInitiatorName,
                                                                fromAddress: normalizedInitiatorEmail)).Result;

        // The document is kept by URL and named DocumentForApproval.pdf whatever its content type.
        var approvalConfirmationEmailSent = new ApprovalConfirmationEmailSent
        {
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
            SenderResponseMessage = sendResponse,
            ApprovalTimeZoneId = c.ApprovalTimeZone.Id,
            ApprovalRequestInitiatorEmail = normalizedInitiatorEmail,
            ApprovalRequestInitiatorName = normalizedInitiatorName,
            DocumentRevisionID = c.DocumentRevisionID,
            DocumentForApproval = new RemoteFile
            {
                ContentType = c.DocumentContentType,
                Name = "DocumentForApproval.pdf",
                URL = c.DocumentURI.AbsoluteUri
            }
        };

        yield return approvalConfirmationEmailSent;
        c.PubSub.Publish(approvalConfirmationEmailSent);
    }

    /// <summary>
    /// The limit is checked before anything is sent, so a refused forward sends no e-mail; the
    /// sender is the stored initiator, not any value from the command.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(ForwardApprovalRequest c)
    {
        if (IsApprovalRequestForwardLimitReached())
        {
            throw new TooManyApprovalRequestForwardsException();
        }

        var sendResponse = Task.Run(async () => await SendEmail(
                                    c.EmailSender,
                                    c.TenantCode,
                                    c.ApprovalRequestEmailSubject,
                                    c.ApprovalRequestEmailContent,
                                    c.ToCustomerEmail,
                                    fromName: ApprovalRequestInitiatorName,
                                    fromAddress: ApprovalRequestInitiatorEmail)).Result;

        // Yielded only, with no PubSub publish; Apply(ApprovalRequestForwarded) readdresses the
        // customer and counts the forward.
        yield return new ApprovalRequestForwarded
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            Created = Date.UtcNow,
            CreatedBy = c.FromCustomerEmail,
            FromCustomerEmail = c.FromCustomerEmail,
            ToCustomerEmail = c.ToCustomerEmail,
            ToCustomerName = c.ToCustomerName,
            SenderResponseMessage = sendResponse,
            UsedEmailFromName = ApprovalRequestInitiatorName,
            UsedEmailFromAddress = ApprovalRequestInitiatorEmail
        };
    }

    /// <summary>
    /// Starts a fresh round: adds the customer without removing earlier ones, points at the new
    /// document, and clears codes, counters, forward times, the archive flag and approvals, so a
    /// repeated request reopens an approved or archived document.
    /// </summary>
    public void Apply(ApprovalConfirmationEmailSent e)
    {
        ((List<Customer>)Customers).Add(new Customer(e.CustomerEmail)
        {
            CustomerFriendlyID = e.CustomerFriendlyID,
            CustomerID = e.CustomerID,
            CustomerName = e.CustomerName,
        });

        // An event with inline base64 supplies the document directly; otherwise the URL and
        // content type come from DocumentForApproval.
        if (e.DocumentBase64 == null)
        {
            DocumentContentType = e.DocumentForApproval!.ContentType;
            DocumentURL = e.DocumentForApproval.URL;
            DocumentBase64 = null;
        }
        else
        {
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
        _rejectedVerificationCodeCounts.Clear();
        _verificationCodeSendTimes.Clear();
        _approvalRequestForwardTimes.Clear();
        IsArchived = false;
        ApprovedBy = new List<Approver>();
        // Removed because ApprovedBy is emptied above and no staff approval remains.
        ClearStaffRecordedApprovalMark();
        DateCreated = e.Created;
        CreatedBy = e.CreatedBy;
    }

    /// <summary>
    /// Either records a view for an identity the caller says is already verified, or records the
    /// blocked attempt and, when the device has no usable code and the hourly limit allows, sends a
    /// new code within the same enumeration.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(ViewDocument c)
    {
        var recipient = GetCustomerByHashedCustomerEmail(c.HashService, c.HashedCustomerEmail);

        if (recipient?.CustomerEmail == null || recipient.CustomerEmail.Length < 3)
        {
            throw new SimpleFriendlyException("There was no CustomerEmail found for this request.",
                                              "Please make sure SendApprovalRequest was used to start this request.");
        }

        // The verified flag comes from the command; no code is checked on this path and no code is
        // sent.
        if (c.IdentityVerificationAlreadyCompleted)
        {
            // If the identity is verified in the context of this service, mark the document as viewed.
            var identityVerifiedEvent = new IdentityVerified
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = recipient.CustomerEmail,
                DeviceID = c.DeviceID
            };

            var documentViewed = new DocumentViewed
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = recipient.CustomerEmail,
                DeviceID = c.DeviceID
            };

            yield return identityVerifiedEvent;
            yield return documentViewed;

            c.PubSub.Publish(identityVerifiedEvent);
            c.PubSub.Publish(documentViewed);
            yield break;
        }

        // A device that is not locked and has an unexpired code needs no new one; a locked device
        // always needs one, even if its code is still valid.
        var codeNeeded = !TestIfVerificationCodeAlreadySent(c.DeviceID);
        // The limit is checked only when a code would be sent, so the flag is false whenever a
        // usable code already exists.
        var verificationCodeLimitReached = codeNeeded && IsVerificationCodeSendLimitReached(recipient.CustomerEmail);

        var identityVerificationFailed = new TriedToAccessDocumentWithoutVerification
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            Created = Date.UtcNow,
            CreatedBy = recipient.CustomerEmail,
            DeviceID = c.DeviceID,
            VerificationCodeLimitReached = verificationCodeLimitReached
        };

        yield return identityVerificationFailed;
        c.PubSub.Publish(identityVerificationFailed);

        // The send events are yielded and published one at a time; the limit counters change only
        // once those events are applied.
        if (codeNeeded && !verificationCodeLimitReached)
        {
            foreach (var verificationCodeSent in SendVerificationCode(c.EmailSender, c.TenantCode, c.AggregateID, recipient, c.VerificationCodeOverride,
                                                    c.WhatToDoWithVerificationCodeEmailBlurb, c.VerificationCodeEmailSubject, c.DeviceID))
            {
                yield return verificationCodeSent;
                c.PubSub.Publish(verificationCodeSent);
            }
        }
    }

    /// <summary>
    /// True only for an unlocked device with at least one code expiring later than now.
    /// </summary>
    private bool TestIfVerificationCodeAlreadySent(string deviceID)
    {
        return !IsVerificationLocked(deviceID) &&
            VerificationCodes.Any(q => q.DeviceID == deviceID && q.ExpirationDate > Date.UtcNow);
    }

    /// <summary>
    /// Same steps as Handle(SendVerificationCode) without the customer lookup and limit check,
    /// which the caller has already done; CreatedBy is the customer's e-mail here.
    /// </summary>
    private IEnumerable<DomainEvent> SendVerificationCode(IEmailSender emailSender,
                                                          string? tenantCode,
                                                          Guid aggregateID,
                                                          Customer recipient,
                                                          string? verificationCodeOverride,
                                                          HtmlString whatToDoWithVerificationCodeEmailBlurb,
                                                          string verificationCodeEmailSubject,
                                                          string deviceID)
    {
        var verificationCode = verificationCodeOverride ?? new NumericStringGenerator(6).GetNext();

        var emailContent = $"<html><p>Your verification code is: {verificationCode} </p>{whatToDoWithVerificationCodeEmailBlurb}</html>";

        var sendResponse = Task.Run(async () => await SendEmail(
            emailSender,
            tenantCode,
            verificationCodeEmailSubject,
            emailContent,
            recipient.CustomerEmail)).Result;

        var verificationCodeSent = new VerificationCodeSent
        {
            ID = Guid.NewGuid(),
            AggregateID = aggregateID,
            Created = Date.UtcNow,
            CreatedBy = recipient.CustomerEmail,
            VerificationCode = verificationCode,
            VerificationCodeExpirationDate = Date.UtcNow.AddDays(7),
            DeviceID = deviceID,
            SenderResponseMessage = sendResponse,
            CustomerEmail = recipient.CustomerEmail
        };

        yield return verificationCodeSent;
    }

    /// <summary>
    /// Refuses the reserved info key in any casing, then, only when not archived, stamps the
    /// document, stores it, optionally e-mails it and yields DocumentApproved. An archived document
    /// gives an empty result without an error, and a prior approval does not stop this handler.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(ApproveDocument c)
    {
        // The ApprovedOnBehalf key is written only by Apply(DocumentApprovedOnBehalf), so a
        // customer may not supply it in any casing.
        if (c.AdditionalDocumentInfo != null &&
            c.AdditionalDocumentInfo.Keys.Any(k => string.Equals(k, "ApprovedOnBehalf", StringComparison.OrdinalIgnoreCase)))
        {
            throw new SimpleFriendlyException(
                "The additional document info key 'ApprovedOnBehalf' is reserved for approvals recorded by staff on behalf of the customer.",
                "This approval could not be recorded. Please try again later.");
        }

        if (IsArchived is false)
        {
            var customer = GetCustomerByHashedCustomerEmail(c.HashService, c.HashedCustomerEmail);

            if (customer == null)
            {
                throw new SimpleFriendlyException("There was no CustomerEmail found for this request.",
                                                  "Please make sure SendApprovalRequest was used to start this request.");
            }

            // The timestamp names the customer's stored e-mail, not one supplied by the command.
            var approvedDocumentBytes = ApplyTimestampToCurrentDocument(c.PDFService,
                                                                             c.ApprovalRequestFileStorage,
                                                                             c.ApproverName,
                                                                             customer.CustomerEmail,
                                                                             c.CustomDocumentTimestampGeneratorFunc);
            var docBase64WithTimestamp = Convert.ToBase64String(approvedDocumentBytes);

            // Stored under the aggregate ID; the returned URI becomes the approved document's URL
            // in the event.
            var storeFileOutput = Task.Run(async () => await c.ApprovalRequestFileStorage.StoreFile(AggregateID, $"Approval{Date.UtcNow:yyyyMMddHHmmss}.pdf", approvedDocumentBytes)).Result;

            string sendResponse;

            // Both subject and content must be non-blank to send the confirmation; otherwise the
            // event records an empty response.
            if (string.IsNullOrWhiteSpace(c.DocumentApprovedEmailConfirmationSubject) is false &&
                string.IsNullOrWhiteSpace(c.DocumentApprovedEmailConfirmationContent) is false)
            {
                // The attachment reuses the same stamped bytes, already base64-encoded above.
                var emailAttachments = new[] { ("Approval.pdf", "application/pdf", docBase64WithTimestamp) };

                sendResponse = Task.Run(async () => await SendEmail(c.EmailSender,
                                                                c.TenantCode,
                                                                c.DocumentApprovedEmailConfirmationSubject,
                                                                c.DocumentApprovedEmailConfirmationContent,
                                                                customer.CustomerEmail,
                                                                emailAttachments)).Result;
            }
            else
            {
                sendResponse = string.Empty;
            }

            var documentApprovedEvent = new DocumentApproved
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                Created = Date.UtcNow,
                CreatedBy = customer.CustomerEmail,
                CustomerEmail = customer.CustomerEmail,
                ApproverName = c.ApproverName,
                DeviceID = c.DeviceID,
                AdditionalDocumentInfo = c.AdditionalDocumentInfo,
                ApproverIdentitySubject = c.ApproverIdentitySubject,
                AuthenticationMethod = c.AuthenticationMethod,
                ApprovedDocument = new RemoteFile
                {
                    ContentType = "application/pdf",
                    Name = "Approval.pdf",
                    URL = storeFileOutput.AbsoluteUri
                }
            };

            yield return documentApprovedEvent;
            c.PubSub.Publish(documentApprovedEvent);
        }
    }

    /// <summary>
    /// Loads the current document and, for PDFs only, adds a one-line footer naming the approver
    /// and the local approval time; any other content type comes back unchanged.
    /// </summary>
    private byte[] ApplyTimestampToCurrentDocument(IPDFService pdfService,
                                                   IApprovalRequestFileStorage fileStorage,
                                                   string approverName,
                                                   string approverEmail,
                                                   Func<(string approverName, string approverEmail, ZonedDateTime localDateTime), string>? customDocumentTimestampGeneratorFunc)
    {
        var unprocessedDocumentBytes = Task.Run(() => GetDocumentBytes(fileStorage)).GetAwaiter().GetResult();

        // We only want to apply the timestamp to the PDF files.
        // If they want to approve something else we take that file at their word and dont store a new one
        // This may not be the best approach if we expand beyond PDFs cause we will log in the approval that
        // a file was approved that wasnt specifically the PDF we sent over for approval.
        if (IsPDFDocument is true)
        {
            // An ID that Tzdb does not know falls back to UTC.
            var defaultTimezone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(ApprovalTimezoneId) ?? DateTimeZone.Utc;

            var localApprovalZonedTime = Instant.FromDateTimeUtc(DateTime.UtcNow).InZone(defaultTimezone);

            // A custom generator receives the same three values as one tuple and fully replaces
            // the default text.
            var docTimestamp = customDocumentTimestampGeneratorFunc == null
                                   ? DefaultDocumentTimestampGeneratorFunc(approverName, approverEmail, localApprovalZonedTime)
                                   : customDocumentTimestampGeneratorFunc((approverName, approverEmail, localApprovalZonedTime));

            // The position callback returns the footer's left margin and 0 for every page the PDF
            // service passes in, so the stamp starts inside the page.
            return pdfService.AddPDFFooter(unprocessedDocumentBytes,
                                              docTimestamp,
                                              pdfInfo => (pdfInfo.LeftMargin, 0));
        }

        return unprocessedDocumentBytes;
    }

    /// <summary>
    /// Passes no storage, so a document kept by URL is always downloaded over HTTP.
    /// </summary>
    public Task<byte[]> GetDocumentBytes()
    {
        return GetDocumentBytes(null);
    }

    /// <summary>
    /// Inline base64 wins; otherwise the URL is read through the storage when it implements
    /// IApprovalRequestFileReader, and fetched by a plain GET only when it does not.
    /// </summary>
    public async Task<byte[]> GetDocumentBytes(IApprovalRequestFileStorage? fileStorage, CancellationToken cancellationToken = default)
    {
        if (DocumentBase64 is not null)
        {
            return Convert.FromBase64String(DocumentBase64);
        }
        else
        {
            // The Uri constructor throws when DocumentURL is null or not an absolute URI.
            var documentUri = new Uri(DocumentURL!);
            if (fileStorage is IApprovalRequestFileReader approvalRequestFileReader)
            {
                return await approvalRequestFileReader.ReadFile(documentUri, cancellationToken);
            }

            using var client = new HttpClient();
            using var response = await client.GetAsync(documentUri, cancellationToken);
            if (response.IsSuccessStatusCode is false)
            {
                // The message shows only the URL's scheme, host and path, because
                // GetLeftPart(UriPartial.Path) drops the query string.
                throw new SimpleFriendlyException(
                    $"Downloading the document '{documentUri.GetLeftPart(UriPartial.Path)}' failed with HTTP {(int)response.StatusCode} {response.StatusCode}. " +
                    $"A host with private file storage implements {nameof(IApprovalRequestFileReader)} on its {nameof(IApprovalRequestFileStorage)}.",
                    "The document could not be loaded. Please try again later.");
            }

            return await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }

    }

    /// <summary>
    /// Formats month/day/four-digit year and 24-hour time, with the slashes and colon quoted as
    /// literals so the culture cannot change the separators.
    /// </summary>
    private string DefaultDocumentTimestampGeneratorFunc(string approverName, string approverEmail, ZonedDateTime localDate)
    {
        return $"Approved {localDate.ToString("MM'/'dd'/'uuuu HH':'mm", new CultureInfo("en-US"))} By {approverName} ({approverEmail})";
    }

    /// <summary>
    /// Lets staff reuse another request's approval: needs a staff identity, this document
    /// unapproved and the source document approved, then yields one event with no PubSub publish.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(ApproveDocumentByReference c)
    {
        if (string.IsNullOrWhiteSpace(c.CreatedBy))
        {
            throw new SimpleFriendlyException(
                "A staff identity is required to record an approval by reference.",
                "Please sign in before recording this approval.");
        }

        if (IsApproved)
        {
            throw new SimpleFriendlyException(
                "This document has already been approved.",
                "This document was already approved and cannot be approved again.");
        }

        // Loads the source document through the repository under the same tenant, blocking until
        // it returns.
        var sourceDocument = Task.Run(async () => await c.DocumentReferenceRepository.GetDocument(c.TenantCode, c.SourceApprovalID, CancellationToken.None)).Result;
        if (!sourceDocument.IsApproved)
        {
            throw new SimpleFriendlyException(
                $"The referenced approval '{c.SourceApprovalID}' has not been approved.",
                "The source document must be approved before its approval can be reused.");
        }

        // External record IDs from the command are taken only when this document has none, so
        // existing IDs are never overwritten.
        var recordExternally = string.IsNullOrWhiteSpace(ExternalSystemRecordID);

        yield return new DocumentApprovedByReference
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            Created = Date.UtcNow,
            CreatedBy = c.CreatedBy,
            AuthenticationMethod = ApprovalAuthenticationMethod.StaffByReference,
            SourceApprovalID = c.SourceApprovalID,
            SourceReferenceFriendlyID = c.SourceReferenceFriendlyID,
            DocumentRevisionID = CurrentDocumentRevisionID ?? c.DocumentRevisionID,
            ExternalSystemRecordID = recordExternally ? c.ExternalSystemRecordID : null,
            ExternalSystemRecordFriendlyID = recordExternally ? c.ExternalSystemRecordFriendlyID : null
        };
    }

    /// <summary>
    /// Fills DateCreated and CreatedBy only when still empty, so it also works on an aggregate that
    /// never received an approval request; the staff identity becomes both the approver's e-mail
    /// and name.
    /// </summary>
    public void Apply(DocumentApprovedByReference e)
    {
        if (DateCreated == default)
        {
            DateCreated = e.Created;
        }

        if (CreatedBy == null)
        {
            CreatedBy = e.CreatedBy;
        }

        if (e.ExternalSystemRecordID != null)
        {
            ExternalSystemRecordID = e.ExternalSystemRecordID;
        }

        if (e.ExternalSystemRecordFriendlyID != null)
        {
            ExternalSystemRecordFriendlyID = e.ExternalSystemRecordFriendlyID;
        }

        if (e.DocumentRevisionID.HasValue)
        {
            CurrentDocumentRevisionID = e.DocumentRevisionID;
        }

        ((List<Approver>)ApprovedBy).Add(new Approver(e.CreatedBy, e.CreatedBy));
    }

    /// <summary>
    /// Same checks as the by-reference handler but without a source document; the note and name are
    /// trimmed, and blank values become null.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(ApproveDocumentOnBehalf c)
    {
        if (string.IsNullOrWhiteSpace(c.CreatedBy))
        {
            throw new SimpleFriendlyException(
                "A staff identity is required to record an approval on behalf of the customer.",
                "Please sign in before recording this approval.");
        }

        if (IsApproved)
        {
            throw new SimpleFriendlyException(
                "This document has already been approved.",
                "This document was already approved and cannot be approved again.");
        }

        var recordExternally = string.IsNullOrWhiteSpace(ExternalSystemRecordID);

        yield return new DocumentApprovedOnBehalf
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            Created = Date.UtcNow,
            CreatedBy = c.CreatedBy,
            AuthenticationMethod = ApprovalAuthenticationMethod.StaffOnBehalf,
            Note = string.IsNullOrWhiteSpace(c.Note) ? null : c.Note.Trim(),
            OnBehalfOfName = string.IsNullOrWhiteSpace(c.OnBehalfOfName) ? null : c.OnBehalfOfName.Trim(),
            DocumentRevisionID = CurrentDocumentRevisionID ?? c.DocumentRevisionID,
            ExternalSystemRecordID = recordExternally ? c.ExternalSystemRecordID : null,
            ExternalSystemRecordFriendlyID = recordExternally ? c.ExternalSystemRecordFriendlyID : null
        };
    }

    /// <summary>
    /// Same state changes as the by-reference Apply, plus an ApprovedOnBehalf entry in
    /// AdditionalInfo that a later customer approval removes.
    /// </summary>
    public void Apply(DocumentApprovedOnBehalf e)
    {
        if (DateCreated == default)
        {
            DateCreated = e.Created;
        }

        if (CreatedBy == null)
        {
            CreatedBy = e.CreatedBy;
        }

        if (e.ExternalSystemRecordID != null)
        {
            ExternalSystemRecordID = e.ExternalSystemRecordID;
        }

        if (e.ExternalSystemRecordFriendlyID != null)
        {
            ExternalSystemRecordFriendlyID = e.ExternalSystemRecordFriendlyID;
        }

        if (e.DocumentRevisionID.HasValue)
        {
            CurrentDocumentRevisionID = e.DocumentRevisionID;
        }

        ((List<Approver>)ApprovedBy).Add(new Approver(e.CreatedBy, e.CreatedBy));

        // A Local or Unspecified value is relabelled as UTC without conversion, so the clock
        // reading stays the same and the round-trip "O" format ends it with Z.
        var utcDateTimeRecorded = e.Created.Kind == DateTimeKind.Utc
                                      ? e.Created
                                      : DateTime.SpecifyKind(e.Created, DateTimeKind.Utc);

        ((Dictionary<string, object>)AdditionalInfo)["ApprovedOnBehalf"] = new JObject
        {
            ["RecordedBy"] = e.CreatedBy,
            ["RecordedAtUTC"] = utcDateTimeRecorded.ToString("O", CultureInfo.InvariantCulture),
            ["Note"] = e.Note == null ? JValue.CreateNull() : new JValue(e.Note),
            ["OnBehalfOfName"] = e.OnBehalfOfName == null ? JValue.CreateNull() : new JValue(e.OnBehalfOfName)
        };
    }

    /// <summary>
    /// Adds the customer as approver, points the document at the stamped copy, merges the extra
    /// info with incoming keys overwriting existing ones, and drops any staff mark.
    /// </summary>
    public void Apply(DocumentApproved e)
    {
        ((List<Approver>)ApprovedBy).Add(new Approver(e.CustomerEmail, e.ApproverName));

        // Events carrying inline base64 replace the content directly; otherwise the stored
        // approved file's URL and content type are used.
        if (e.DocumentBase64WithApprovalTimestamp == null)
        {
            DocumentURL = e.ApprovedDocument!.URL;
            DocumentContentType = e.ApprovedDocument!.ContentType;
            DocumentBase64 = null;
        }
        else
        {
            DocumentBase64 = e.DocumentBase64WithApprovalTimestamp;
        }

        // A null info dictionary merges nothing.
        foreach (var info in e.AdditionalDocumentInfo ?? new Dictionary<string, object>())
        {
            ((Dictionary<string, object>)AdditionalInfo)[info.Key] = info.Value;
        }

        ClearStaffRecordedApprovalMark();
    }

    /// <summary>
    /// A customer approval always supersedes an earlier staff-recorded approval on the same
    /// document, so the staff "approved on behalf" mark must not outlive it.
    /// </summary>
    private void ClearStaffRecordedApprovalMark()
    {
        ((Dictionary<string, object>)AdditionalInfo).Remove("ApprovedOnBehalf");
    }

    /// <summary>
    /// The forward is counted first, even when no customer matches; a matching customer is renamed
    /// and readdressed in place, so the previous address's hash no longer finds any customer.
    /// </summary>
    public void Apply(ApprovalRequestForwarded e)
    {
        RememberApprovalRequestForwardTime(e.Created);

        // Case-insensitive match on the sender's address; only the first match is changed.
        var existingCustomer = Customers.FirstOrDefault(q => q.CustomerEmail.Equals(e.FromCustomerEmail, StringComparison.OrdinalIgnoreCase));
        if (existingCustomer != null)
        {
            existingCustomer.CustomerName = e.ToCustomerName;
            existingCustomer.CustomerEmail = e.ToCustomerEmail;

            // Done after the readdress so the send history moves with the customer record.
            MoveVerificationCodeSendTimes(e.FromCustomerEmail, e.ToCustomerEmail);
        }
    }
}

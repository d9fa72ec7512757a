/*
 * Carries a request to view a document for one hashed customer email and device. It holds the same
 * verification email subject, HTML blurb and email, publish/subscribe and hashing services as
 * SendVerificationCode.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Services;
using Microsoft.AspNetCore.Html;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public class ViewDocument : DomainCommand
{
    /// <summary>
    /// Mutable flag that is false unless set after construction.
    /// </summary>
    public bool IdentityVerificationAlreadyCompleted { get; set; }
    public string? DeviceID { get; }
    public IPubSub PubSub { get; }
    public string TenantCode { get; }
    public string HashedCustomerEmail { get; }
    public HtmlString WhatToDoWithVerificationCodeEmailBlurb { get; }
    public IHashService HashService { get; }
    public IEmailSender EmailSender { get; }
    public string VerificationCodeEmailSubject { get; }
    /// <summary>
    /// Null unless set after construction, as with the matching property on SendVerificationCode.
    /// </summary>
    public string? VerificationCodeOverride { get; set; }

    public ViewDocument(IPubSub pubSub, IHashService hashService,
        IEmailSender emailSender, string tenantCode, string? deviceID, string hashedCustomerEmail,
        HtmlString whatToDoWithVerificationCodeEmailBlurb, string verificationCodeEmailSubject)
    {
        PubSub = pubSub;
        HashService = hashService;
        EmailSender = emailSender;
        DeviceID = deviceID;
        TenantCode = tenantCode;
        HashedCustomerEmail = hashedCustomerEmail;
        WhatToDoWithVerificationCodeEmailBlurb = whatToDoWithVerificationCodeEmailBlurb;
        VerificationCodeEmailSubject = verificationCodeEmailSubject;
    }
}

/*
 * Carries what is needed to email a verification code for one hashed customer email on one device.
 * That is the tenant, the subject and an HTML blurb about what to do with the code, plus the
 * email, publish/subscribe and hashing services.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Services;
using Microsoft.AspNetCore.Html;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public class SendVerificationCode : DomainCommand
{
    /// <summary>
    /// The only mutable member; it stays null unless set after construction.
    /// </summary>
    public string? VerificationCodeOverride { get; set; }
    public string VerificationCodeEmailSubject { get; }
    /// <summary>
    /// ASP.NET Core writes HtmlString content out without HTML-encoding it again.
    /// </summary>
    public HtmlString WhatToDoWithVerificationCodeEmailBlurb { get; }
    public string TenantCode { get; }
    public IEmailSender EmailSender { get; }
    public IPubSub PubSub { get; }
    public string? DeviceID { get; }
    public string HashedCustomerEmail { get; }
    public IHashService HashService { get; }

    public SendVerificationCode(IEmailSender emailSender, IPubSub pubSub, IHashService hashService,
        string tenantCode, string? deviceID, string hashedCustomerEmail,
        string verificationCodeEmailSubject, HtmlString whatToDoWithVerificationCodeEmailBlurb)
    {
        EmailSender = emailSender;
        PubSub = pubSub;
        HashService = hashService;
        TenantCode = tenantCode;
        DeviceID = deviceID;
        HashedCustomerEmail = hashedCustomerEmail;
        VerificationCodeEmailSubject = verificationCodeEmailSubject;
        WhatToDoWithVerificationCodeEmailBlurb = whatToDoWithVerificationCodeEmailBlurb;
    }
}

/*
 * Carries a verification code entered for one device and hashed customer email, together with the
 * hashing and publish/subscribe services. The code itself is nullable, so a missing entry reaches
 * consumers as null rather than being rejected here.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Services;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public class EnterVerificationCode : DomainCommand
{
    public string? VerificationCode { get; }
    public IPubSub PubSub { get; }
    public IHashService HashService { get; }
    public string? DeviceID { get; }
    public string HashedCustomerEmail { get; }

    public EnterVerificationCode(IHashService hashService, IPubSub pubSub, string? verificationCode, string? deviceID, string hashedCustomerEmail)
    {
        HashService = hashService;
        PubSub = pubSub;
        VerificationCode = verificationCode;
        DeviceID = deviceID;
        HashedCustomerEmail = hashedCustomerEmail;
    }
}

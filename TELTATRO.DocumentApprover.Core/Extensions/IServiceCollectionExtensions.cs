/*
 * Lets setup code require that a service type was registered earlier.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.DocumentApprover.Core.Extensions;

internal static class IServiceCollectionExtensions
{

    public static void ThrowIfServiceNotRegistered<TService>(this IServiceCollection services)
    {
        // Only the service type is compared, so any lifetime or implementation satisfies the
        // check.
        if (!services.Any(q => q.ServiceType == typeof(TService)))
        {
            throw new Exception($"{typeof(TService)} should be already registered as a service in {nameof(IServiceCollection)}");
        }
    }
}

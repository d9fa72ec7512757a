using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace TELTATRO.DocumentApprover.Core.Extensions
{
    static class IServiceCollectionExtensions
    {
        public static void ThrowIfServiceNotRegestered<TService>(this IServiceCollection services)
        {
            if (!services.Any(q => q.ServiceType == typeof(TService)))
                throw new Exception($"{typeof(TService)} should be already registered as a service in {nameof(IServiceCollection)}");
        }
    }
}

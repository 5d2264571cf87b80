/*
 * Registers the license services for dependency injection with scoped lifetime. TryAddScoped lets
 * any earlier registration of the same service type win. Both methods map
 * ILicenseStore<TLicenseConfig> to LicenseStore over the given DbContext. They differ only in the
 * ILicenseService implementation, DBLicenseService or FileLicenseService.
 */
using Evrerel.License;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class LicenseEFBuilderExtensions
    {
        /// <summary>
        ///license DB服务
        /// </summary>
        public static void AddEvrerelLicenseEFService<TLicenseConfig, TContext>(this IServiceCollection services)
            where TLicenseConfig : class, ILicenseConfigEntity, new()
            where TContext : Microsoft.EntityFrameworkCore.DbContext
        {
            // MakeGenericType closes the open generic types with the caller's types at runtime.
            services.TryAddScoped(typeof(ILicenseStore<>).MakeGenericType(typeof(TLicenseConfig)),
                typeof(LicenseStore<,>).MakeGenericType(typeof(TLicenseConfig), typeof(TContext)));

            services.TryAddScoped(typeof(ILicenseService),
                typeof(DBLicenseService<>).MakeGenericType(typeof(TLicenseConfig)));
        }

        /// <summary>
        ///license File服务
        /// </summary>
        public static void AddEvrerelLicenseFileService<TLicenseConfig, TContext>(this IServiceCollection services)
            where TLicenseConfig : class, ILicenseConfigEntity, new()
            where TContext : Microsoft.EntityFrameworkCore.DbContext
        {
            services.TryAddScoped(typeof(ILicenseStore<>).MakeGenericType(typeof(TLicenseConfig)),
                typeof(LicenseStore<,>).MakeGenericType(typeof(TLicenseConfig), typeof(TContext)));

            services.TryAddScoped(typeof(ILicenseService),
                typeof(FileLicenseService<>).MakeGenericType(typeof(TLicenseConfig)));
        }
    }
}

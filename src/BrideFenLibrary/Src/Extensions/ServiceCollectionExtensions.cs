/*
 * Registers the email sender in a DI container. The generic overload adds TDbContext as the scoped
 * IDbContext if needed, then calls the plain overload. That overload adds an HTTP context
 * accessor, requires a Logger, binds EmailSenderOptions through the caller's delegate and adds
 * EmailSender as transient.
 */
using System.Text.RegularExpressions;
using BrivonorDbContextLibrary;
using BrideFen.Options;
using BrideFen.Services;
using BrivonorErrorService;
using BrivonorLogger;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace BrideFen.Extensions;

public static class ServiceCollectionExtensions
{
    public static void AddEmailSender<TDbContext>(this IServiceCollection services, Action<EmailSenderOptions> options) where TDbContext : IDbContext
    {
        // Only this exact pair is checked, so another IDbContext registration is left in place and
        // this one is added as well.
        if (!services.Any(s => s.ServiceType == typeof(IDbContext) && s.ImplementationType == typeof(TDbContext)))
        {
            services.AddScoped(typeof(IDbContext), typeof(TDbContext));
        }

        services.AddEmailSender(options);
    }

    public static void AddEmailSender(this IServiceCollection services, Action<EmailSenderOptions> options)
    {
        if (services.All(s => s.ServiceType != typeof(IHttpContextAccessor)))
            services.AddHttpContextAccessor();

        // Logger must already be registered when this runs, so register it before calling this
        // method.
        if (services.All(s => s.ServiceType != typeof(Logger)))
            throw new InvalidOperationException("Brivonor Logger service is required");

        if (services.All(s => s.ServiceType != typeof(ErrorService)))
            Console.WriteLine("Brivonor ErrorService is recommended");

        services.AddOptions<EmailSenderOptions>()
            .Configure(options);

        services.AddTransient<EmailSender>();
    }
}

internal static class StringExtensions
{
    public static string StripHtml(this string input)
    {
        // The lazy match removes each tag on its own, so "<b>hi</b>" becomes "hi".
        var regex = new Regex("<.*?>");
        return regex.Replace(input, string.Empty);
    }
}

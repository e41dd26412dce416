/*
 * Resolves services from the running MAUI app's container; the null-forgiving operator lets an
 * unregistered service come back as null.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace TraceTrainerNet8.Host
{
    public static class ServiceProvider
    {
        static IServiceProvider _current
             => MauiApplication.Current.Services;

        public static TService GetService<TService>()
            => _current.GetService<TService>()!;
    }
}

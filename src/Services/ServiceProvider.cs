using BelviLin.Services.Implementations;
using BelviLin.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;

namespace BelviLin.Services
{
    /// <summary>
    /// Serves instances of service classes
    /// </summary>
    public static class ServiceProvider
    {
        /// <summary>
        /// This stays null until ConfigureServices runs, so GetService before that throws.
        /// </summary>
        private static IServiceProvider _serviceProvider;

        /// <summary>
        /// Defines the service class to be served
        /// </summary>
        public static void ConfigureServices()
        {
            var serviceCollection = new ServiceCollection();
            serviceCollection.AddSingleton<IMessageBoxService, MessageBoxService>();
            // A factory is needed to pass the log folder. It runs on first resolve, not at
            // registration.
            serviceCollection.AddSingleton<ILoggingService>(_ => new LoggingService(Path.Combine(AppService.LocalAppData, @"Logs")));
            serviceCollection.AddSingleton<IUpdateService, UpdateService>();

            _serviceProvider = serviceCollection.BuildServiceProvider();
        }

        /// <summary>
        /// Returns service as specifed by T
        /// </summary>
        public static T GetService<T>()
        {
            // Returns null when T was never registered.
            return _serviceProvider.GetService<T>();
        }
    }
}

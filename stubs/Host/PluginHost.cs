// Stand-in of the host program: how it loads a plug-in (configurators, container, [Plugin]
// classes) and what it keeps of the registrations.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Common.Service;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Di;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public record PluginSpec(string Name);

    public class PluginContext
    {
        public PluginContext(PluginSpec spec, string contentDir)
        {
            Spec = spec;
            ContentDir = contentDir;
        }

        public PluginSpec Spec { get; }

        /// <summary>The plug-in's own folder for its data.</summary>
        public string ContentDir { get; }
    }
}

namespace Finkit.ManicTime.Shared.Di
{
    public static class FactoryServiceCollectionExtensions
    {
        /// <summary>Makes Func&lt;T&gt; resolvable as a factory that resolves T on each call.</summary>
        public static void AddFactory(this IServiceCollection services, Type funcType)
        {
            var create = typeof(FactoryServiceCollectionExtensions).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(funcType.GetGenericArguments()[0]);
            services.AddTransient(funcType, provider => create.Invoke(null, new object[] { provider }));
        }

        private static Func<T> CreateFactory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();
    }
}

namespace Finkit.ManicTime.Client
{
    public class PluginHost : IDisposable
    {
        private readonly string dataDir;
        private readonly List<ServiceProvider> providers = new();
        private readonly List<(int CallOrder, IDocumentRetreiver Retreiver)> retreivers = new();

        public PluginHost(string dataDir, GlobalAppSettings settings = null)
        {
            this.dataDir = dataDir;
            Settings = settings ?? new GlobalAppSettings();
        }

        public Registries Registries { get; } = new();
        public GlobalAppSettings Settings { get; }
        public TimelinesMessageClient TimelinesClient { get; } = new();
        public IPE PasswordProtection { get; } = new PasswordProtection();
        public IEnumerable<IDocumentRetreiver> DocumentRetreivers => retreivers.OrderBy(r => r.CallOrder).Select(r => r.Retreiver);
        public List<IApplicationStatusProvider> StatusProviders { get; } = new();
        public List<(string Plugin, Exception Error)> Failures { get; } = new();

        /// <summary>Loads a plug-in assembly by name; a failure is reported and the host goes on.</summary>
        public void Load(string assemblyName)
        {
            try
            {
                Load(Assembly.Load(assemblyName));
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex;
                Failures.Add((assemblyName, error));
                ApplicationLog.WriteError(error);
            }
        }

        private void Load(Assembly assembly)
        {
            var name = assembly.GetName().Name;
            var context = new PluginContext(new PluginSpec(name), Path.Combine(dataDir, name));
            Directory.CreateDirectory(context.ContentDir);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Views need the desktop framework, which a run without it does not load.
                types = ex.Types.Where(t => t != null).ToArray();
            }

            var services = new ServiceCollection();
            services.AddSingleton(context);
            services.AddSingleton<ITranslator>(Translation.Current);
            services.AddSingleton<Finkit.ManicTime.Plugins.Timelines.ITimelineTypeRegistry>(Registries);
            services.AddSingleton<Finkit.ManicTime.Client.ActivityTimelines.ISourceTypeRegistry>(Registries);
            services.AddSingleton<Finkit.ManicTime.Client.Views.ITimelineFactory>(Registries);
            services.AddSingleton<Finkit.ManicTime.Plugins.ITimelineEntityFactory>(Registries);
            services.AddSingleton(Settings);
            services.AddSingleton(TimelinesClient);
            services.AddSingleton(PasswordProtection);

            foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var configurator = type.GetConstructor(new[] { typeof(PluginContext) }) != null
                    ? Activator.CreateInstance(type, context)
                    : Activator.CreateInstance(type);
                ((IServiceConfigurator)configurator).ConfigureServices(services);
            }

            var pluginTypes = types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null).ToArray();
            foreach (var funcType in pluginTypes.SelectMany(t => t.GetConstructors()).SelectMany(c => c.GetParameters())
                         .Select(p => p.ParameterType).Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Func<>)).Distinct())
                services.AddFactory(funcType);

            var provider = services.BuildServiceProvider();
            providers.Add(provider);
            foreach (var pluginType in pluginTypes)
                ActivatorUtilities.CreateInstance(provider, pluginType);

            foreach (var retreiver in provider.GetServices<IDocumentRetreiver>())
                retreivers.Add((retreiver.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0, retreiver));
            StatusProviders.AddRange(provider.GetServices<IApplicationStatusProvider>());
        }

        public void Dispose()
        {
            foreach (var provider in providers)
            {
                try
                {
                    provider.Dispose();
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
            providers.Clear();
        }
    }
}

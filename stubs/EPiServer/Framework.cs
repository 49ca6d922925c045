/*
 * Stand-in for the CMS host's start-up, service container, validation and localization types, plain:
 * only what the add-on and the example call. InitializationEngine does the host's start-up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Validation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type dependency)
        {
            Dependency = dependency;
        }

        public Type Dependency { get; }
    }

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    /// <summary>
    /// The host's start-up over the given assemblies.
    /// </summary>
    public class InitializationEngine
    {
        private readonly Type[] _types;

        public InitializationEngine(params Assembly[] assemblies)
        {
            _types = assemblies.SelectMany(a => a.GetTypes()).ToArray();
        }

        public IServiceProvider Initialize()
        {
            // Each module comes after the modules it depends on.
            var modules = new List<Type>();
            void Add(Type type)
            {
                if (modules.Contains(type)) return;
                foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>()) Add(dependency.Dependency);
                modules.Add(type);
            }
            foreach (var type in _types.Where(t => t.IsDefined(typeof(InitializableModuleAttribute)))) Add(type);
            var instances = modules.Select(Activator.CreateInstance).OfType<IInitializableModule>().ToList();

            var context = new ServiceConfigurationContext();
            foreach (var module in instances.OfType<IConfigurableModule>()) module.ConfigureContainer(context);
            foreach (var type in _types)
            {
                // Every type is registered here as a singleton. The CMS's
                // ServiceConfigurationAttribute also has a Lifecycle, transient by default, which
                // this stub neither has nor reads.
                foreach (var configuration in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                    context.Services.AddSingleton(configuration.ServiceType, type);
            }

            ServiceLocator.Current = context.Services.BuildServiceProvider();
            // Modules are initialized but never uninitialized, whereas the CMS's engine calls
            // Uninitialize when the site shuts down.
            foreach (var module in instances) module.Initialize(this);
            return ServiceLocator.Current;
        }
    }
}

namespace EPiServer.ServiceLocation
{
    public interface IConfigurableModule : EPiServer.Framework.IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    public class ServiceConfigurationContext
    {
        public IServiceCollection Services { get; } = new ServiceCollection();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public Type ServiceType { get; set; }
    }

    public static class ServiceLocator
    {
        public static IServiceProvider Current { get; set; }

        public static T GetInstance<T>(this IServiceProvider provider) => provider.GetRequiredService<T>();
    }
}

namespace EPiServer.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers T under each IValidate&lt;X&gt; it implements.
        /// </summary>
        public static IServiceCollection AddCmsValidator<T>(this IServiceCollection services) where T : class
        {
            foreach (var type in typeof(T).GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidate<>)))
                services.AddSingleton(type, typeof(T));
            return services;
        }
    }
}

namespace EPiServer.Validation
{
    public interface IValidate<T>
    {
        IEnumerable<ValidationError> Validate(T instance);
    }

    public enum ValidationErrorSeverity { Error }

    public enum ValidationErrorType { StorageValidation }

    public class ValidationError
    {
        public string ErrorMessage { get; set; }
        public ValidationErrorSeverity Severity { get; set; }
        public string PropertyName { get; set; }
        public object Source { get; set; }
        public ValidationErrorType ValidationType { get; set; }
    }
}

namespace EPiServer.Framework.Localization
{
    [ServiceConfiguration(ServiceType = typeof(LocalizationService))]
    public class LocalizationService
    {
        public Dictionary<string, string> Resources { get; } = new Dictionary<string, string>();

        public string GetString(string resourceKey, string fallback) => Resources.GetValueOrDefault(resourceKey, fallback);
    }
}

// Stand-in for Prism.Modularity (Prism.Core, Prism.Wpf): modules, the module catalog read from
// App.config and the loader that starts the modules in catalog order.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using Prism.Ioc;
using Unity;

namespace Prism.Modularity
{
    /// <summary>
    /// A module: RegisterTypes, then OnInitialized, once, at start-up.
    /// </summary>
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }

    /// <summary>
    /// One module entry: the assembly file, the module type and its name.
    /// </summary>
    public class ModuleInfo
    {
        public string ModuleName { get; set; }

        public string ModuleType { get; set; }

        public string AssemblyFile { get; set; }
    }

    /// <summary>
    /// The modules to load, in the order they are loaded.
    /// </summary>
    public interface IModuleCatalog
    {
        IEnumerable<ModuleInfo> Modules { get; }

        void Initialize();
    }

    /// <summary>
    /// Catalog read from the "modules" section of the application's configuration file:
    /// <code>
    /// &lt;configSections&gt;&lt;section name="modules" type="Prism.Modularity.ModulesConfigurationSection, Prism" /&gt;&lt;/configSections&gt;
    /// &lt;modules&gt;&lt;module assemblyFile="X.dll" moduleType="X.Module, X" moduleName="X" /&gt;&lt;/modules&gt;
    /// </code>
    /// </summary>
    public class ConfigurationModuleCatalog : IModuleCatalog
    {
        private readonly List<ModuleInfo> _modules = new List<ModuleInfo>();

        public IEnumerable<ModuleInfo> Modules => _modules;

        public void Initialize()
        {
            _modules.Clear();
            var section = ConfigurationManager.GetSection("modules") as ModulesConfigurationSection;
            if (section == null)
                throw new ConfigurationErrorsException("The configuration file has no \"modules\" section.");

            foreach (ModuleConfigurationElement element in section.Modules)
            {
                _modules.Add(new ModuleInfo
                {
                    ModuleName = element.ModuleName,
                    ModuleType = element.ModuleType,
                    AssemblyFile = element.AssemblyFile
                });
            }
        }
    }

    /// <summary>
    /// The "modules" configuration section: a list of &lt;module&gt; elements.
    /// </summary>
    public class ModulesConfigurationSection : ConfigurationSection
    {
        [ConfigurationProperty("", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(ModuleConfigurationElement), AddItemName = "module")]
        public ModuleConfigurationElementCollection Modules => (ModuleConfigurationElementCollection)base[""];
    }

    public class ModuleConfigurationElementCollection : ConfigurationElementCollection
    {
        public ModuleConfigurationElementCollection()
        {
            AddElementName = "module";
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ModuleConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ModuleConfigurationElement)element).ModuleName;
        }
    }

    public class ModuleConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("assemblyFile", IsRequired = true)]
        public string AssemblyFile => (string)base["assemblyFile"];

        [ConfigurationProperty("moduleType", IsRequired = true)]
        public string ModuleType => (string)base["moduleType"];

        [ConfigurationProperty("moduleName", IsRequired = true, IsKey = true)]
        public string ModuleName => (string)base["moduleName"];

        [ConfigurationProperty("startupLoaded", DefaultValue = true)]
        public bool StartupLoaded => (bool)base["startupLoaded"];
    }

    /// <summary>
    /// Thrown when a module's assembly or type cannot be loaded.
    /// </summary>
    public class ModuleTypeLoadingException : Exception
    {
        public ModuleTypeLoadingException(string moduleName, string message, Exception innerException)
            : base($"Failed to load the module {moduleName}: {message}", innerException)
        {
            ModuleName = moduleName;
        }

        public string ModuleName { get; }
    }

    /// <summary>
    /// Loads each catalog module's assembly from the application folder, builds the module through
    /// the container (constructor injection) and runs RegisterTypes then OnInitialized, module by
    /// module in catalog order.
    /// </summary>
    internal static class ModuleLoader
    {
        internal static void LoadModules(IModuleCatalog catalog, IContainerExtension container)
        {
            foreach (ModuleInfo info in catalog.Modules)
            {
                Type moduleType;
                try
                {
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, info.AssemblyFile));
                    string typeName = info.ModuleType.Split(',')[0].Trim();
                    moduleType = assembly.GetType(typeName, true);
                }
                catch (Exception ex)
                {
                    throw new ModuleTypeLoadingException(info.ModuleName, ex.Message, ex);
                }

                var module = (IModule)container.Instance.Resolve(moduleType);
                module.RegisterTypes(container);
                module.OnInitialized(container);
            }
        }
    }
}

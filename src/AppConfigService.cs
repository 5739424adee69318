/*
 * Reads and writes the executable's configuration file through one Configuration object, opened in
 * ApplicationCfg's private constructor and reached through Singleton. SystemCfg forwards section
 * lookups to that same object, so program and system settings live in and are saved to one file.
 * PulgSection exposes a default collection of plugin entries keyed by code, each with a path,
 * class name and argument string. Its helpers return null for a missing path or class name and an
 * empty string for missing args. Saves write the whole file in Full mode.
 */
using System;
using System.Configuration;
using PeldaLin.IEDP.BaseClasses;

namespace PeldaLin.IEDP.AppConfigService
{
    /// <summary>
    /// 程序自己的配置文件
    /// </summary>
    public class ApplicationCfg
    {
        /// <summary>
        /// Section objects returned by GetCustomSection belong to this Configuration, so changes
        /// made to them are written when it is saved.
        /// </summary>
        private Configuration config;

        private ApplicationCfg()
        {
            // ConfigurationUserLevel.None opens the application-level file beside the executable,
            // such as Tests.dll.config under the test runner.
            this.config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        /// <summary>
        /// 读取 appSettings 中的配置项，没有时返回 null
        /// </summary>
        public string GetValue(string key)
        {
            KeyValueConfigurationElement setting = this.config.AppSettings.Settings[key];
            // A key that is absent from appSettings gives null rather than throwing.
            return setting == null ? null : setting.Value;
        }

        public T GetCustomSection<T>(string name) where T : ConfigurationSection
        {
            // The as-cast yields null both when the section is absent and when it is of another
            // type.
            return this.config.GetSection(name) as T;
        }

        /// <summary>
        /// 保存修改过的配置节（整体保存：Mono 按修改保存时会丢掉已读入的配置节）
        /// </summary>
        public void SetSection<T>(string name, T section) where T : ConfigurationSection
        {
            // Saves every section held by the shared Configuration, including changes already made
            // to section objects obtained from GetCustomSection.
            this.config.Save(ConfigurationSaveMode.Full);
        }

        /// <summary>
        /// 添加新的配置节并保存
        /// </summary>
        public void AddSection<T>(string name, T section) where T : ConfigurationSection
        {
            this.config.Sections.Add(name, section);
            // Full mode writes all sections, so existing entries such as appSettings and the
            // plugin entries stay in the file.
            this.config.Save(ConfigurationSaveMode.Full);
        }
    }

    /// <summary>
    /// 系统配置节（插件配置 PulgSection），与程序配置同在一个文件
    /// </summary>
    public class SystemCfg
    {
        private SystemCfg()
        {
        }

        public T GetCustomSection<T>(string name) where T : ConfigurationSection
        {
            return Singleton<ApplicationCfg>.Instance.GetCustomSection<T>(name);
        }
    }

    /// <summary>
    /// 插件配置：每个模块编码一项，含插件文件路径（相对于程序目录）、窗体类名和参数
    /// </summary>
    public class PulgSection : ConfigurationSection
    {
        /// <summary>
        /// The empty name with IsDefaultCollection lets entries appear directly inside the section
        /// element, without a wrapping collection element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public PulgCollection Pulgs
        {
            get { return (PulgCollection)base[""]; }
        }

        public string GetPulgPath(string code)
        {
            PulgElement pulg = this.Pulgs[code];
            return pulg == null ? null : pulg.Path;
        }

        public string GetPlugClassName(string code)
        {
            PulgElement pulg = this.Pulgs[code];
            return pulg == null ? null : pulg.ClassName;
        }

        public string GetPlugClassArgs(string code)
        {
            PulgElement pulg = this.Pulgs[code];
            // Gives an empty string for an unknown code, matching the DefaultValue that a known
            // entry without an args attribute gets.
            return pulg == null ? "" : pulg.Args;
        }
    }

    [ConfigurationCollection(typeof(PulgElement))]
    public class PulgCollection : ConfigurationElementCollection
    {
        public new PulgElement this[string code]
        {
            // BaseGet returns null when no entry has that code, and the PulgSection helpers rely
            // on this.
            get { return (PulgElement)BaseGet(code); }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new PulgElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Code is the key attribute, so entries are looked up by module code.
            return ((PulgElement)element).Code;
        }
    }

    public class PulgElement : ConfigurationElement
    {
        [ConfigurationProperty("code", IsKey = true, IsRequired = true)]
        public string Code
        {
            get { return (string)base["code"]; }
        }

        [ConfigurationProperty("path")]
        public string Path
        {
            get { return (string)base["path"]; }
        }

        [ConfigurationProperty("classname")]
        public string ClassName
        {
            get { return (string)base["classname"]; }
        }

        [ConfigurationProperty("args", DefaultValue = "")]
        public string Args
        {
            get { return (string)base["args"]; }
        }
    }
}

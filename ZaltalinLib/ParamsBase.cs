/*
 * Provides the base for settings objects whose values live under Software\<key> in HKLM or HKCU.
 * Subclasses implement Load and Save with the protected helpers. Every read goes through
 * LoadValue, which turns any failure into null, so each typed loader falls back to the default it
 * is given. Every write goes through SaveObject, which creates the key when needed and lets
 * exceptions through to the caller. Booleans are stored as the integers 1 and 0, so they read back
 * through the integer path.
 */
namespace com.bratanix
{
    using System;
    using System.ComponentModel;
    using Microsoft.Win32;

    /// <summary>
    /// Settings kept in the registry under Software\key, in HKLM or HKCU. Every access opens the
    /// key and closes it again, so another process reads what was saved.
    /// </summary>
    public abstract class ParamsBase : ICloneable
    {
        /// <summary>
        /// Both fields are fixed at construction, so one instance always reads and writes the same
        /// key.
        /// </summary>
        private readonly bool m_LocalMachine;
        private readonly String m_Key;

        protected ParamsBase(bool localmachine, String key)
        {
            this.m_LocalMachine = localmachine;
            this.m_Key = key;
        }

        /// <summary>
        /// Hidden from the PropertyGrid, so the editor lists only the subclass's settings.
        /// </summary>
        [Browsable(false)]
        public bool UsesLocalMachine
        {
            get { return this.m_LocalMachine; }
        }

        [Browsable(false)]
        public String RegistryString
        {
            get { return this.m_Key; }
        }

        public abstract void Load();

        public abstract void Save();

        public abstract object Clone();

        private RegistryKey Root
        {
            // For example, true gives HKEY_LOCAL_MACHINE, which usually needs administrative
            // rights to write.
            get { return this.m_LocalMachine ? Registry.LocalMachine : Registry.CurrentUser; }
        }

        private String SubKey
        {
            // For example, the key "TaxCenter" gives Software\TaxCenter.
            get { return @"Software\" + this.m_Key; }
        }

        /// <summary>
        /// The stored value, or null when the key or the value is missing or can't be read.
        /// </summary>
        private object LoadValue(String name)
        {
            // A failure to open or read, such as denied access, gives null just as a missing key
            // or value does.
            try
            {
                using (RegistryKey rk = this.Root.OpenSubKey(this.SubKey))
                {
                    // OpenSubKey returns null when the key does not exist, and GetValue returns
                    // null when the value does not.
                    return rk == null ? null : rk.GetValue(name);
                }
            }
            catch
            {
                return null;
            }
        }

        protected String LoadString(String name, String def)
        {
            // Any stored value that is not a string, such as a DWORD, also yields def.
            String value = this.LoadValue(name) as String;
            return value ?? def;
        }

        protected int LoadInt(String name, int def)
        {
            object value = this.LoadValue(name);
            // Convert.ToInt32 also accepts numeric strings, so "42" gives 42. A string such as
            // "not a number" throws, and the catch returns def.
            try { return value == null ? def : Convert.ToInt32(value); }
            catch { return def; }
        }

        protected bool LoadBoolean(String name, bool def)
        {
            // Any nonzero stored integer reads as true; for example, 2 gives true.
            return this.LoadInt(name, def ? 1 : 0) != 0;
        }

        private void SaveObject(String name, object value)
        {
            // CreateSubKey opens the key or creates it. Nothing here catches errors, so a failed
            // write reaches the caller of Save.
            using (RegistryKey rk = this.Root.CreateSubKey(this.SubKey))
            {
                rk.SetValue(name, value);
            }
        }

        protected void SaveValue(String name, String value)
        {
            this.SaveObject(name, value);
        }

        /// <summary>
        /// An int passed to SetValue is stored as a REG_DWORD.
        /// </summary>
        protected void SaveValue(String name, int value)
        {
            this.SaveObject(name, value);
        }

        protected void SaveValue(String name, bool value)
        {
            // Stored as 1 or 0, which is the form LoadBoolean reads back through LoadInt.
            this.SaveObject(name, value ? 1 : 0);
        }
    }
}

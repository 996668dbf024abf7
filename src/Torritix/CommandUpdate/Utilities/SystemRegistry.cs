using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace Torritix.CommandUpdate.Utilities
{
    /// <summary>
    /// Low-level manipulation of Windows® Registry.
    /// This class provides a simple means to do complicated registry manipulations
    /// This class defaults to the Microsoft recommended non-virtualized registry view
    /// for a given platform.  32-Bit apps run on 32-Bit Windows see the 32-Bit view
    /// 32-Bit apps running on 64-Bit see the Registry32 (aka, "SysWOW64") view
    /// 64-Bit apps running on 64-Bit see the 64-Bit registry
    /// 64-Bit apps running on 32-Bit as NOT applicable
    /// Use the SystemRegistry(RegistryView) constructor to override this behavior
    /// and force a specific "view" of the system registry
    /// </summary>
    public class SystemRegistry
    {
        #region [PRIVATE MEMBER VARIABLES]
        /// <summary>
        /// Left at the default value when the parameterless constructor is used, and passed
        /// unchanged to OpenBaseKey for every operation, so each call opens its hive in this view.
        /// </summary>
        private RegistryView _view;
        #endregion[PRIVATE MEMBER VARIABLES]
        #region [CONSTRUCTORS-DESTRUCTORS]
        /// <summary>
        /// Default constructor
        /// </summary>
        public SystemRegistry()
        {
            //do nothing
        }
        /// <summary>
        /// Overridden constructor
        /// </summary>
        /// <param name="view"></param>
        public SystemRegistry(RegistryView view)
        {
            _view = view;
        }
        #endregion[CONSTRUCTORS-DESTRUCTORS]

        #region [VALUE OPERATORS]
        /// <summary>
        /// This method reads an existing value out of the registry and returns the data value
        /// </summary>
        /// <param name="pathWithVal"></param>
        /// <returns></returns>
        public object GetRegValue(string pathWithVal, object retIfNotFound)
        {
            object retData = null;
            // The last path segment is taken as the value name, so "HKLM\Software\X\Name" reads
            // value Name from key Software\X, and "HKLM\Name" reads Name from the hive root.
            RegistryLocation keyLoc = ParseRegPath(pathWithVal, true);
            using (RegistryKey hiveRoot = this.GetRootKey(keyLoc.Hive))
            {
                // Key stays null when the path held only a hive and a value name, so the read goes
                // against the root key itself.
                if (keyLoc.Key == null) //then value was in the root
                {
                    retData = hiveRoot.GetValue(keyLoc.Value, null);
                }
                else
                {
                    using (RegistryKey key = hiveRoot.OpenSubKey(keyLoc.Key,
                                                false))
                    {
                        // A missing subkey is not an error here; it falls through to the
                        // retIfNotFound result just like a missing value.
                        if (key != null)
                        {
                            retData = key.GetValue(keyLoc.Value, null);
                        }
                    }
                }
            } //shut deref
            // A stored value can never be null, so null here means "key or value absent" and the
            // caller's default is returned instead.
            return (retData == null) ? retIfNotFound : retData;
        }

        /// <summary>
        /// This method reads an existing value of type string out of the registry and
        /// returns the data value
        /// </summary>
        /// <param name="pathWithVal"></param>
        /// <returns></returns>
        public object GetRegValue(string pathWithVal)
        {
            // Missing values come back as an empty string rather than null, so callers can compare
            // without a null check.
            return GetRegValue(pathWithVal, string.Empty);
        }//end GetRegValue

        /// <summary>
        /// This method reads an existing value out of the registry and returns the data value
        /// </summary>
        /// <param name="pathWithVal"></param>
        /// <returns></returns>
        public object GetRegValue(string keyPath, string value, object retIfNotFound)
        {
            object retData = null;
            // The whole string is treated as a key path here and the value name comes from the
            // separate argument, so value names containing a slash or backslash can still be read.
            RegistryLocation keyLoc = ParseRegPath(keyPath, false);
            using (RegistryKey hiveRoot = this.GetRootKey(keyLoc.Hive))
            {
                if (keyLoc.Key == null) //then value was in the root
                {
                    retData = hiveRoot.GetValue(value, null);
                }
                else
                {
                    using (RegistryKey key = hiveRoot.OpenSubKey(keyLoc.Key,
                                                false))
                    {
                        if (key != null)
                        {
                            retData = key.GetValue(value, null);
                        }
                    }
                }
            } //shut deref
            return (retData == null) ? retIfNotFound : retData;
        }

        /// <summary>
        /// This method will write a specified value to the registry
        /// </summary>
        /// <param name="pathWithVal"></param>
        /// <param name="data"></param>
        public void SetRegValue(string pathWithVal, object data, RegistryValueKind dataType)
        {
            RegistryLocation keyLoc = ParseRegPath(pathWithVal, true);
            using (RegistryKey hiveRoot = this.GetRootKey(keyLoc.Hive))
            {
                if (keyLoc.Key == null) //then value was in the root
                {
                    hiveRoot.SetValue(keyLoc.Value, data, dataType);
                }
                else
                {
                    // OpenSubKey with write access returns null for a missing key, so the key is
                    // created first instead; CreateSubKey also builds any missing intermediate
                    // keys.
                    if (this.RegKeyExists(keyLoc))
                    {
                        using (RegistryKey key = hiveRoot.OpenSubKey(keyLoc.Key,
                                                        true))
                        {
                            key.SetValue(keyLoc.Value, data, dataType);
                        }
                    }
                    else
                    {
                        using (RegistryKey key = CreateRegKey(keyLoc))
                        {
                            key.SetValue(keyLoc.Value, data, dataType);
                        }
                    }
                }
            } //shut deref
        }

        /// <summary>
        /// This method will write a specified type string value to the registry
        /// </summary>
        /// <param name="pathWithVal"></param>
        /// <param name="data"></param>
        public void SetRegValue(string pathWithVal, object data)
        {
            SetRegValue(pathWithVal, data, RegistryValueKind.String);
        }

        /// <summary>
        /// This method will write a value of the specified type to the specified path
        /// to the registry
        /// </summary>
        /// <param name="keyPath"></param>
        /// <param name="value"></param>
        /// <param name="dataType"></param>
        public void SetRegValue(string keyPath, string value, object data, RegistryValueKind dataType)
        {
            // As in the read overload, the value name is kept apart from the path so it is never
            // split on separators.
            RegistryLocation keyLoc = ParseRegPath(keyPath, false);
            using (RegistryKey hiveRoot = this.GetRootKey(keyLoc.Hive) )
            {
                if (keyLoc.Key == null) //then value was in the root
                {
                    hiveRoot.SetValue(value, data, dataType);
                }
                else
                {
                    if (this.RegKeyExists(keyLoc))
                    {
                        using (RegistryKey key = hiveRoot.OpenSubKey(keyLoc.Key,
                                                        true))
                        {
                            key.SetValue(value, data, dataType);
                        }
                    }
                    else
                    {
                        using (RegistryKey key = CreateRegKey(keyLoc))
                        {
                            key.SetValue(value, data, dataType);
                        }
                    }
                }
            } //shut deref
        }
        #endregion[VALUE OPERATORS]
        #region [KEY OPERATORS]
        /// <summary>
        /// This method will Create a registry key specified by a path.
        /// Intermediate keys will be created as necessary
        /// </summary>
        /// <param name="keyPath"></param>
        public void CreateRegKey(string keyPath)
        {
            RegistryLocation keyLoc = ParseRegPath(keyPath, false);
            // The key handle opened by CreateSubKey is only needed for its side effect and is
            // released straight away.
            RegistryKey key = CreateRegKey(keyLoc);
            if (key != null)
            {
                key.Dispose();
            }
        }

        /// <summary>
        /// The returned key is owned by the caller, who must dispose it; disposing the hive root
        /// here does not close the subkey handle.
        /// </summary>
        private RegistryKey CreateRegKey(RegistryLocation regLoc)
        {
            using (RegistryKey hiveRoot = this.GetRootKey(regLoc.Hive))
            {
                return hiveRoot.CreateSubKey(regLoc.Key);
            }
        }

        /// <summary>
        /// This method will delete a full registry key tree
        /// </summary>
        /// <param name="keyPath"></param>
        public void DeleteRegKey(string keyPath)
        {
            RegistryLocation keyLoc = ParseRegPath(keyPath, false);
            // Checked first so that deleting an absent tree is a silent no-op rather than an
            // exception from DeleteSubKeyTree.
            if (!this.RegKeyExists(keyPath))
            {
                return; //doen't exist, do nothing
            }
            using (RegistryKey hiveRoot = this.GetRootKey(keyLoc.Hive))
            {
                hiveRoot.DeleteSubKeyTree(keyLoc.Key);
            }
        }

        /// <summary>
        /// This method will delete a registry value.  If no value specified
        /// the key's (Default) value is removed
        /// </summary>
        /// <param name="pathWithVal"></param>
        public void DeleteRegValue(string pathWithVal)
        {
            RegistryLocation regLoc = ParseRegPath(pathWithVal, true);
            using (RegistryKey hiveRoot = this.GetRootKey(regLoc.Hive))
            {
                // With no key part the value lives directly under the hive root, and DeleteValue
                // there throws if it is absent.
                if (regLoc.Key == null)
                {
                    //delete the value in the hive root, irrespective of name
                    hiveRoot.DeleteValue(regLoc.Value);
                }
                else //normal delete value
                {
                    using (RegistryKey keyToDelVal = hiveRoot.OpenSubKey(regLoc.Key, true))
                    {
                        if (keyToDelVal != null)
                        {
                            // Checking for the value first keeps a missing value from throwing, so
                            // deleting it twice is harmless.
                            if (keyToDelVal.GetValue(regLoc.Value, null) != null)
                            {
                                keyToDelVal.DeleteValue(regLoc.Value);
                            }
                        }
                    } //shut deref
                }
            } //shut deref
        }

        /// <summary>
        /// This method will return a list of key names at a specified path
        /// </summary>
        /// <param name="keyPath"></param>
        /// <returns></returns>
        public List<string> GetRegSubKeys(string keyPath)
        {
            List<string> retData = null;
            RegistryLocation keyLoc = ParseRegPath(keyPath, false);
            using (RegistryKey hiveRoot = this.GetRootKey(keyLoc.Hive))
            {
                if (keyLoc.Key == null)
                {
                    //specified hive contains the keys we want
                    retData = new List<string>(hiveRoot.GetSubKeyNames());
                }
                else
                {
                    // Opened read-only, as only names are read.
                    using (RegistryKey inKey = hiveRoot.OpenSubKey(keyLoc.Key, false))
                    {
                        // Unlike the value readers, a missing key here throws instead of returning
                        // an empty list.
                        if (inKey == null)
                        {
                            throw new SystemException("Registry Key Path Invalid");
                        }
                        retData = new List<string>(inKey.GetSubKeyNames());
                    } //shut deref
                }
            } //shut deref
            return retData;
        }
        #endregion[KEY OPERATORS]
        #region [INFORMATIONAL YES-NO QUERIES]
        /// <summary>
        /// This method will return a list of value names at a specified path
        /// </summary>
        /// <param name="keyPath"></param>
        /// <returns></returns>
        public List<string> GetRegKeyValues(string keyPath)
        {
            List<string> retData = null;
            RegistryLocation keyLoc = ParseRegPath(keyPath, false);
            using (RegistryKey hiveRoot = this.GetRootKey(keyLoc.Hive))
            {
                if (keyLoc.Key == null)
                {
                    //specified hive contains the values we want
                    retData = new List<string>(hiveRoot.GetValueNames());
                }
                else
                {
                    // Same read-only open and missing-key exception as GetRegSubKeys.
                    using (RegistryKey inKey = hiveRoot.OpenSubKey(keyLoc.Key, false))
                    {
                        if (inKey == null)
                        {
                            throw new SystemException("Registry Key Path Invalid");
                        }
                        retData = new List<string>(inKey.GetValueNames());
                    } //shut deref
                }
            } //shut deref
            return retData;
        }

        /// <summary>
        /// This method will return the value (data) type for a specific value
        /// at a specified key path
        /// </summary>
        /// <param name="pathWithVal"></param>
        /// <returns></returns>
        public RegistryValueKind GetRegValueType(string pathWithVal)
        {
            RegistryLocation keyLoc = ParseRegPath(pathWithVal, true);
            return GetRegValueType(keyLoc);
        }

        /// <summary>
        /// This method will return the value (data) type for a specific value
        /// at a specified key path
        /// </summary>
        /// <param name="keyPath"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public RegistryValueKind GetRegValueType(string keyPath, string value)
        {
            RegistryLocation keyLoc = ParseRegPath(keyPath, false);
            // The parsed key path carries an empty Value, so the caller's value name replaces it
            // before the lookup.
            keyLoc.Value = value;
            return GetRegValueType(keyLoc);
        }

        private RegistryValueKind GetRegValueType(RegistryLocation regLoc)
        {
            using (RegistryKey hiveRoot = this.GetRootKey(regLoc.Hive))
            {
                if (regLoc.Key == null) //then value was in the root
                {
                    return hiveRoot.GetValueKind(regLoc.Value);
                }
                else
                {
                    // Opened read-only; a missing key throws the same exception as GetRegSubKeys.
                    using (RegistryKey key = hiveRoot.OpenSubKey(regLoc.Key,
                                                    false))
                    {
                        if (key == null)
                        {
                            throw new SystemException("Registry Key Path Invalid");
                        }
                        return key.GetValueKind(regLoc.Value);
                    }
                } //key deref
            } //root deref
        }

        /// <summary>
        /// This method will return true if the specified key exists in the registry
        /// </summary>
        /// <param name="keyPath"></param>
        /// <returns></returns>
        public bool RegKeyExists(string keyPath)
        {
            RegistryLocation keyLoc = ParseRegPath(keyPath, false);
            return RegKeyExists(keyLoc);
        }
        private bool RegKeyExists(RegistryLocation regLoc)
        {
            using (RegistryKey hiveRoot = this.GetRootKey(regLoc.Hive))
            {
                if (regLoc.Key == null)
                {
                    // A hive alone always counts as existing once OpenBaseKey has returned.
                    return hiveRoot != null;
                }
                else
                {
                    using (RegistryKey key = hiveRoot.OpenSubKey(regLoc.Key,
                                                    false))
                    {
                        return key != null;
                    } //shut deref
                }
            } //shut deref
        }
        #endregion[INFORMATIONAL YES-NO QUERIES]
        #region [PARSING UTILITIES]
        private RegistryKey GetRootKey(RegistryHive hive)
        {
            return RegistryKey.OpenBaseKey(hive, this._view);
        }

        /// <summary>
        /// Defaults to treating the final segment as a value name; the explicit overload below does
        /// the parsing.
        /// </summary>
        private RegistryLocation ParseRegPath(string path)
        {
            //assume path includes the value name
            return ParseRegPath(path, true);
        }
        private RegistryLocation ParseRegPath(string path, bool pathIncludesValue)
        {
            // Trim runs before the null check, so a null path throws NullReferenceException here
            // rather than the ArgumentException below.
            path = path.Trim();
            if (string.IsNullOrEmpty(path) || path == @"/" || path == @"\")
            {
                throw new ArgumentException("Undefined Registry Path.",
                                            "path");
            }
            //constants
            char[] delim = { '\\' };
            // Forward slashes are accepted as separators and normalised, and outer separators are
            // stripped so "\HKLM\Software\" parses the same as "HKLM\Software".
            path = path.Replace('/', '\\');
            path = path.TrimStart(delim);
            path = path.TrimEnd(delim);
            string[] parts = path.Split(delim);
            // Upper bound is the segment count minus one: 0 for hive only, 1 for hive plus one
            // name, 2 or more for hive, key and name.
            int uprBoundIdx = parts.GetUpperBound(0);
            RegistryLocation regLoc = new RegistryLocation();
            TranslateHive(parts[0], ref regLoc);
            // The key path is cut out by length from the normalised string rather than rebuilt
            // from the parts, so the hive must be the first segment exactly as written.
            int lenOfHive = parts[0].Length;
            if (pathIncludesValue)
            {
                // *NOTE - If Value Name (at the end of the string) is the same as the 
                // "root" registry hive, the function will break down as it uses 
                // substrings from the beginning of the path to figure out the key path

                if (uprBoundIdx > 1)
                {
                    //this means there is a key path followed by a value name
                    regLoc.Value = parts[uprBoundIdx];
                    // The substring skips the hive and its separator and drops the value name and
                    // its separator, e.g. "HKLM\A\B\V": start 5, length 10-4-1-2 = 3, giving
                    // "A\B".
                    regLoc.Key = path.Substring(lenOfHive + 1, path.Length - lenOfHive - regLoc.Value.Length - 2);
                }
                else if (uprBoundIdx > 0)
                {
                    // Hive plus one segment: that segment is the value name and Key stays null,
                    // meaning the hive root.
                    regLoc.Value = parts[uprBoundIdx];
                }
            }
            else //no value included
            {
                if (uprBoundIdx > 0)
                {
                    regLoc.Value = String.Empty;
                    // Everything after the hive and its separator is the key, e.g.
                    // "HKCU\Software\X" gives "Software\X"; with a hive alone Key stays null.
                    regLoc.Key = path.Substring(lenOfHive + 1, path.Length - lenOfHive - 1);
                }
            }
            return regLoc;
        }

        private void TranslateHive(string name, ref RegistryLocation loc)
        {
            // Matching ignores case, and both the full hive name and its common short form map to
            // the same hive.
            switch (name.ToUpper())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    loc.Root = "HKEY_LOCAL_MACHINE";
                    loc.Hive = RegistryHive.LocalMachine;
                    break;
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    loc.Root = "HKEY_CLASSES_ROOT";
                    loc.Hive = RegistryHive.ClassesRoot;
                    break;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    loc.Root = "HKEY_CURRENT_USER";
                    loc.Hive = RegistryHive.CurrentUser;
                    break;
                case "HKEY_CURRENT_CONFIG":
                case "HKCC":
                    loc.Root = "HKEY_CURRENT_CONFIG";
                    loc.Hive = RegistryHive.CurrentConfig;
                    break;
                case "HKEY_USERS":
                case "HKU":
                    loc.Root = "HKEY_USERS";
                    loc.Hive = RegistryHive.Users;
                    break;
                case "HKEY_PERFORMANCE_DATA":
                case "HKPD":
                    loc.Root = "HKEY_PERFORMANCE_DATA";
                    loc.Hive = RegistryHive.PerformanceData;
                    break;
                default:
                    throw new ArgumentException("Unrecognized Registry Hive Identifier");
            }
        }
        #endregion
    }
    
    /// <summary>
    /// A value type, so ParseRegPath's result is copied on assignment and TranslateHive needs ref
    /// to fill in the caller's copy.
    /// </summary>
    struct RegistryLocation
    {
        public RegistryHive Hive;
        public string Root;
        public string Key;
        public string Value;
    }
}

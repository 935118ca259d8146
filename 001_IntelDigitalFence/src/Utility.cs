using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace Intel.DigitalFence
{
    /// <summary>
    /// Exception class for Configuration source exception.
    /// </summary>
    public class ConfigurationSourceException : Exception
    {
        /// <summary>
        /// ConfigurationSourceException class constructor to define exception message.
        /// </summary>
        /// <param name="msg">Exception message.</param>
        public ConfigurationSourceException(string msg)
            : base(msg)
        {
        }
    }

    /// <summary>
    /// Exception class for Configuration source's exception if section is not found.
    /// </summary>
    public class ConfigurationSectionNotFoundException : ConfigurationSourceException
    {
        /// <summary>
        /// ConfigurationSectionNotFoundException class constructor to define exception message.
        /// </summary>
        /// <param name="msg">Exception message.</param>
        public ConfigurationSectionNotFoundException(string msg)
            : base("SectionNotFoundException: " + msg)
        {
        }
    }

    /// <summary>
    /// Exception class for Configuration source's exception if section to be added is already exist.
    /// </summary>
    public class ConfigurationSectionAlreadyExistException : ConfigurationSourceException
    {
        /// <summary>
        /// ConfigurationSectionAlreadyExistException class constructor to define exception message.
        /// </summary>
        /// <param name="msg">Exception message.</param>
        public ConfigurationSectionAlreadyExistException(string msg)
            : base("SectionAlreadyExistException" + msg)
        {
        }
    }

    /// <summary>
    /// Exception class for Configuration source's exception if key is not found.
    /// </summary>
    public class ConfigurationKeyNotFoundException : ConfigurationSourceException
    {
        /// <summary>
        /// ConfigurationKeyNotFoundException class constructor to define exception message.
        /// </summary>
        /// <param name="msg">Exception message.</param>
        public ConfigurationKeyNotFoundException(string msg)
            : base("KeyNotFoundException" + msg)
        {
        }
    }

    /// <summary>
    /// Data contract class for SubnetString.
    /// </summary>
    [DataContract]
    public class SubnetString
    {
        /// <summary>
        /// Gets or sets the network address.
        /// </summary>
        [DataMember]
        public string NetworkAddress
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the subnet mask.
        /// </summary>
        [DataMember]
        public string Mask
        {
            get;
            set;
        }

        /// <summary>
        /// Class default Constructor.
        /// </summary>
        public SubnetString()
        {
        }

        /// <summary>
        /// Class Constructor.
        /// </summary>
        /// <param name="networkAddress">Network address for subnet.</param>
        /// <param name="mask">Mask for subnet.</param>
        public SubnetString(string networkAddress, string mask)
        {
            this.NetworkAddress = networkAddress;
            this.Mask = mask;
        }

        /// <summary>
        /// Network Address and mask make the subnet string.
        /// </summary>
        /// <returns>Subnet string as networkAddress,mask</returns>
        public override string ToString()
        {
            return NetworkAddress + ',' + Mask;
        }
    }

    /// <summary>
    /// Utility class contains static methods that operates on Windows registry.
    /// </summary>
    class RegistryUtility
    {
        /// <summary>
        /// Private constructor to create class object.
        /// </summary>
        private RegistryUtility()
        {
        }

        /// <summary>
        /// Gets section of new RegistryConfigurationSection with regKey.OpenSubKey (key) as its section.
        /// </summary>
        /// <exception cref="ConfigurationSectionNotFoundException">Throw exception when section for given key not found.</exception>
        /// <param name="regKey">Windows registry key through which we can open sub key.</param>
        /// <param name="key">name of sub key that is to be get.</param>
        /// <returns>New RegisteryConfigurationSection with registry key's sub key as its base section key.</returns>
        public static IConfigurationSection GetSection(RegistryKey regKey, string key)
        {
            // The subkey is opened writable, so the returned section can later be written through.
            RegistryKey sectionKey = regKey.OpenSubKey(key, true);

            if (sectionKey == null)
            {                
                string msg = string.Format("Key {0} does not exist", key);
                throw new ConfigurationSectionNotFoundException(msg);
            }

            return new RegistryConfigurationSource.RegistryConfigurationSection(sectionKey);
        }

        /// <summary>
        /// Sets new section with a given key name on registry.
        /// </summary>
        /// <exception cref="ConfigurationSectionAlreadyExistException">Throw exception if section to be added is already exist.</exception>
        /// <exception cref="ConfigurationSectionNotFoundException">Throw exception if section for the given key type is not found.</exception>
        /// <param name="regKey">Windows registry key through which we can create new sub key and get section.</param>
        /// <param name="key">name of sub key section that is to be created.</param>
        /// <param name="section">section containing registry key that will be created as sub key of the main registry key.</param>
        /// <returns>New RegistryConfigurationSection with created sub key as its base section key.</returns>
        public static IConfigurationSection SetSection(RegistryKey regKey, string key, IConfigurationSection section)
        {
            // An existing subkey is rejected rather than merged into.
            if (regKey.OpenSubKey(key) != null)
            {
                string msg = string.Format("Section for key {0} already exist", key);
                throw new ConfigurationSectionAlreadyExistException(msg);
            }

            // Create new key and copy values and sub keys from provided section
            RegistryKey sectionKey = regKey.CreateSubKey(key);
            // With no section to copy from, the new key is returned as an empty section.
            if (section == null)
            {
                return new RegistryConfigurationSource.RegistryConfigurationSection(sectionKey);
            }

            // Only RegistryConfigurationSection can be copied, because the copy works directly on
            // its RegistryKey.
            RegistryConfigurationSource.RegistryConfigurationSection sectionToCopy =
                RegistryConfigurationSource.RegistryConfigurationSection.SafeCast(section);

            RegistryKey subKey = sectionToCopy.GetConfigSection();
            if (subKey == null)
            {
                string msg = string.Format("Null Section for key {0}", key);
                throw new ConfigurationSectionNotFoundException(msg);
            }

            // The copy is recursive and keeps each value's RegistryValueKind, so a DWord stays a
            // DWord.
            RecurseCopyKey(subKey, sectionKey);

            return new RegistryConfigurationSource.RegistryConfigurationSection(sectionKey);
        }

        /// <summary>
        /// Gets the name of the section.
        /// </summary>
        /// <param name="regKey">RegistryKey whose name we need.</param>
        /// <returns>Name of the section.</returns>
        public static string GetSectionName(RegistryKey regKey)
        {
            // The key's full path has the form
            // "HKEY_LOCAL_MACHINE\SOFTWARE\Company\Product\Section". The last segment, "Section"
            // here, is the section name.
            string[] splitName = regKey.Name.Split('\\');
            return splitName[splitName.Length - 1];
        }

        /// <summary>
        /// Makes a known copy of given registry and its child sub tree.
        /// </summary>
        /// <param name="sourceKey">Source Registry key.</param>
        /// <param name="destinationKey">Destination Registry key.</param>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            foreach (string val in sourceKey.GetValueNames())
            {
                object value = sourceKey.GetValue(val, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind valueKind = sourceKey.GetValueKind(val);
                destinationKey.SetValue(val, value, valueKind);
            }

            foreach (string keyName in sourceKey.GetSubKeyNames())
            {
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(keyName);
                RegistryKey destinationSubKey = destinationKey.CreateSubKey(keyName);

                RecurseCopyKey(sourceSubKey, destinationSubKey);
            }
        }

        /// <summary>
        /// Creates new sub key with empty Value and Values if another sub key is already there.
        /// </summary>
        /// <param name="pSectionKey">Registry Key in which we want ot create new sub key.</param>
        /// <param name="keyName">Name of the key to be created.</param>
        /// <returns>Retuns written key.</returns>
        public static RegistryKey CreateSubKey(RegistryKey pSectionKey, string keyName)
        {
            // Delete key if already available
            if (pSectionKey.OpenSubKey(keyName) != null)
            {
               // The whole subtree is removed, so the key that comes back is always empty.
               pSectionKey.DeleteSubKeyTree(keyName, false);
            }

            return pSectionKey.CreateSubKey(keyName);
        }
    }

    /// <summary>
    /// StringWriter that supports UTF-8 encoding.
    /// </summary>
    public sealed class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// This class support UTF-8 Encoding by default.
        /// </summary>
        public override Encoding Encoding
        {
            get
            {
                return Encoding.UTF8;
            }
        }
    }

    /// <summary>
    /// Represents the Configuration source class for Registry. 
    /// </summary>
    /// <example>
    /// <para>Example below shows how to open a configuration source.</para>
    /// <code>
    /// RegistryConfigurationSource rcs = new RegistryConfigurationSource("Intel", "DigitalFence");
    /// </code>
    /// </example>
    public class RegistryConfigurationSource : IConfigurationSource
    {
        /// <summary>
        /// The root for both CurrentUser and LocalMachine Software keys. e.g. HKLM\Software
        /// </summary>
        private const string SOFTWARE_SECTION = "SOFTWARE";
        /// <summary>
        /// Separator string.
        /// </summary>
        private const string SEP = @"\";
        /// <summary>
        /// Xml Declaration String.
        /// </summary>
        private const string XML_DECLARATION = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
        /// <summary>
        /// Holds base key.
        /// </summary>
        private RegistryKey baseKey;
        /// <summary>
        /// Holds software string with company name and proper product name.
        /// </summary>
        private string baseString;
        /// <summary>
        /// Class Constructor.
        /// </summary>
        /// <param name="companyName">Name of the company.</param>
        /// <param name="productName">Name of the product.</param>
        /// <exception cref="ConfigurationSourceException">Throw Configuration source exception with a message if Base Key could not be created.</exception>
        public RegistryConfigurationSource(string companyName, string productName)
        {
            // With "Intel" and "DigitalFence" this gives "SOFTWARE\Intel\DigitalFence".
            baseString = SOFTWARE_SECTION + SEP + companyName + SEP + productName;
            try
            {
                // The key sits under HKLM, so creating it or opening it for write needs
                // administrator rights. Without them UnauthorizedAccessException is thrown, and it
                // is rewrapped below.
                baseKey = Registry.LocalMachine.CreateSubKey(baseString);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ConfigurationSourceException("Unauthorized to create Base Key, need to be administrator rights: " + ex.Message);
            }

            if (baseKey == null)
            {
                throw new ConfigurationSourceException("Could not create Base Key: " + baseString);
            }
        }

        /// <summary>
        /// Gets the base key, created again after ClearAll has deleted it.
        /// </summary>
        private RegistryKey BaseKey
        {
            get
            {
                if (baseKey == null)
                {
                    baseKey = Registry.LocalMachine.CreateSubKey(baseString);
                }

                return baseKey;
            }
        }

        /// <summary>
        /// Return component-defined configuration section.
        /// </summary>
        /// <param name="key">Name of the key that is to be get.</param>
        /// <returns>IConfigurationSection containing retrieved key.</returns> 
        public IConfigurationSection GetSection(string key)
        {
            return RegistryUtility.GetSection(BaseKey, key);
        }

        /// <summary>
        /// Set a named component-defined configuration section.
        /// </summary>
        /// <param name="key">Name of the key that is to be set.</param>
        /// <param name="section">IConfigurationSection containing key that is to be set.</param>
        /// <returns>IConfigurationSection containing set key.</returns> 
        public IConfigurationSection SetSection(string key, IConfigurationSection section)
        {
            return RegistryUtility.SetSection(BaseKey, key, section);
        }

        /// <summary>
        /// Delete the named section and all child nodes.
        /// </summary>
        /// <param name="key">Name of the key that is to be deleted.</param>
        public void ClearSection(string key)
        {
            // The throwOnMissing flag is false, so clearing a section that does not exist does
            // nothing.
            BaseKey.DeleteSubKeyTree(key, false);
        }

        /// <summary>
        /// Delete all the sections.
        /// </summary>
        public void ClearAll()
        {
            // This removes the whole product key, including the key that baseKey refers to, so the
            // base key is created again only when a section is used after it.
            Registry.LocalMachine.DeleteSubKeyTree(baseString);
            baseKey = null;
        }

        /// <summary>
        /// Commit all the changes to the storage.
        /// </summary>
        public void Save()
        {
        }

        #region Inner Class RegistryConfigurationSection
        /// <summary>
        /// Represents a registry section.
        /// </summary>
        public class RegistryConfigurationSection : IConfigurationSection, IEquatable<IConfigurationSection>
        {
            /// <summary>
            /// Key name for all List-type key.
            /// </summary>
            private const string LIST_NAME = "List";

            /// <summary>
            /// Key name for all KeyValuePair-type key.
            /// </summary>
            private const string PAIR_NAME = "KeyValuePair";
            /// <summary>
            /// Constant character to use as a split sign.
            /// </summary>
            private const char SPLIT = '|';

            /// <summary>
            /// This is the section key at which, this section object is holding reference of.
            /// </summary>
            private RegistryKey sectionKey;

            /// <summary>
            /// Get a sub section as is from a section. 
            /// </summary>
            /// <param name="key">Get the sub section of this key.</param>
            /// <returns>IConfigurationSection further containing stored sub section for given key.</returns> 
            public IConfigurationSection GetSubSection(string key)
            {
                // An empty or null key returns this section itself.
                if (string.IsNullOrEmpty(key))
                {
                    return this;
                }

                return RegistryUtility.GetSection(sectionKey, key);
            }

            /// <summary>
            /// Set a sub-section into a section.
            /// </summary>
            /// <param name="key">Key to which we are going to row section.</param>
            /// <param name="section">Sub-section to be stored.</param>
            /// <returns>IConfigurationSection further containing stored sub section for given key.</returns>
            public IConfigurationSection SetSubSection(string key, IConfigurationSection section)
            {
                if (string.IsNullOrEmpty(key))
                {
                    return this;
                }

                return RegistryUtility.SetSection(sectionKey, key, section);
            }

            /// <summary>
            /// Type cast any section to RegistrySection within try catch block.
            /// </summary>
            /// <param name="section">IConfigrationSection object that is to be cast to SafeCast.</param>
            /// <returns>Section after successcull cast.</returns>
            public static RegistryConfigurationSection SafeCast(IConfigurationSection section)
            {
                // The type check is for an exact match, so subclasses of
                // RegistryConfigurationSection are rejected as well.
                Type type = section.GetType();
                if (type == typeof(RegistryConfigurationSection))
                {
                    return (RegistryConfigurationSection)section;
                }

                string msg = string.Format("Section is of type {0} instead of RegistryConfigurationSection", type);
                throw new ConfigurationSourceException(msg);
            }

            /// <summary>
            /// Determines whether the specified section is equal to the current section. 
            /// </summary>
            /// <param name="other">The object to compare with the current section.</param>
            /// <returns>true if the specified section is equal to the current section; otherwise, false.</returns>
            public bool Equals(IConfigurationSection other)
            {
                // Two sections are equal when their full registry paths match. Comparing a section
                // of any other type throws instead of returning false.
                RegistryConfigurationSection r = SafeCast(other);

                return r.sectionKey.Name.Equals(this.sectionKey.Name);
            }

            /// <summary>
            /// Return the base section (i.e. Registry key) of this section object.
            /// </summary>
            /// <returns>Base section containing all keys of given RegistryKey.</returns> 
            public RegistryKey GetConfigSection()
            {
                return this.sectionKey;
            }

            /// <summary>
            /// Class constructor.
            /// </summary>
            /// <param name="sectionKey">RegistryKey pointing to this section.</param>
            public RegistryConfigurationSection(RegistryKey sectionKey)
            {
                this.sectionKey = sectionKey;
            }

            /// <summary>
            /// Return an object of the given type for givek attribute key name.
            /// </summary>
            /// <typeparam name="T">Type of value to get.</typeparam>
            /// <param name="keyName">String name of the key.</param>
            /// <returns>object stored at specified attribute key name.</returns>
            public T Get<T>(string keyName)
            {
                // Dispatch is by type name, not by type identity. List<T> has the runtime name
                // "List`1", so it takes the list branch, and so would any other type whose name
                // contains "List". KeyValuePair<,> has the name "KeyValuePair`2".
                Type type = typeof(T); // type of class T returned from this generic method
                string msg = string.Format(
                    "Key {0} does not exist in {1}", 
                    keyName, 
                    RegistryUtility.GetSectionName(sectionKey));
                object returnObject = null;

                // A list lives in its own subkey named keyName. Its elements are the values inside
                // that subkey, and nested lists are further subkeys below it.
                if (type.Name.Contains(RegistryConfigurationSection.LIST_NAME))
                {
                    // List is special and have its own container handling. Lists are stored on registry as a sub key.
                    RegistryKey keyList = sectionKey.OpenSubKey(keyName, true);
                    if (keyList == null)
                    {                        
                        throw new ConfigurationKeyNotFoundException(msg);
                    }

                    // The element type comes from the first generic argument. For List<List<int>>
                    // that is List<int>, which GetList handles recursively.
                    returnObject = GetList(keyList, type.GetGenericArguments()[0]);
                }
                else if (type.Name.Contains(RegistryConfigurationSection.PAIR_NAME))
                {
                    returnObject = GetPair(sectionKey, keyName); 
                }
                else
                {
                    returnObject = GetGeneric(sectionKey, keyName, type);
                }
                
                // A null result covers both a missing value and a value that GetGeneric or GetPair
                // could not convert. Either way the caller gets ConfigurationKeyNotFoundException.
                if (returnObject == null)
                {                    
                    throw new ConfigurationKeyNotFoundException(msg);
                }

                return (T)returnObject;
            }

            /// <summary>
            /// Return object of given type stored in given regKey at specified keyname.
            /// </summary>
            /// <param name="regKey">Windows registry key from where we want to get value of specified key.</param>
            /// <param name="type">Type of value to get.</param>
            /// <returns>Object of specified type.</returns>
            private object GetList(RegistryKey regKey, Type type)
            {
                IList listOfType = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
                if (type.Name.Contains(RegistryConfigurationSection.LIST_NAME))
                {
                    // List is special and have its own container handling. Lists are stored on registry as a sub key.
                    foreach (string subKey in regKey.GetSubKeyNames())
                    {
                        RegistryKey keyList = regKey.OpenSubKey(subKey, true);
                        if (keyList != null)
                        {
                            listOfType.Add(GetList(regKey.OpenSubKey(subKey, true), type.GetGenericArguments()[0]));
                        }
                    }
                }
                else
                {
                    // Create the list and start building it, only the values are valid, no more sub keys is expected
                    foreach (string valueName in regKey.GetValueNames())
                    {
                        object obj = null;

                        if (type.Name.Contains(RegistryConfigurationSection.PAIR_NAME))
                        {
                            obj = GetPair(regKey, valueName);
                        }
                        else
                        {
                            obj = GetGeneric(regKey, valueName, type);
                        }

                        // Values that cannot be converted to the element type are skipped
                        // silently, so the resulting list can be shorter than what was stored.
                        if (obj != null)
                        {
                            listOfType.Add(obj);
                        }
                    }
                }

                return listOfType;
            }

            /// <summary>
            /// Gets the Key Value Pair.
            /// </summary>
            /// <param name="regKey">Windows registry key from where we want to get value of specified key.</param>
            /// <param name="keyName">Key for which we want to get value.</param>
            /// <returns>Object of KeyValuePair containing Key and Value.</returns>
            private static object GetPair(RegistryKey regKey, string keyName)
            {
                string strPair = (string)regKey.GetValue(keyName);
                if (strPair == null)
                {
                    return null;
                }

                // Only the first two fields are used. "a|b|c" reads back as key "a" and value "b".
                // A string with no '|' yields null, which the caller treats as missing.
                string[] arrPair = strPair.Split(SPLIT);
                if (arrPair.Length < 2)
                {
                    return null;
                }

                return new KeyValuePair<string, string>(arrPair[0], arrPair[1]);
            }

            /// <summary>
            /// Sets the specified value to a specified key in the registry section.
            /// </summary>
            /// <param name="keyName">The key at which we want to set a value.</param>
            /// <param name="value">A value to be set at a given key.</param>
            public void Set(string keyName, object value)
            {
                // Writing uses the same name-based dispatch as Get<T>, so a value written here
                // reads back only when Get<T> is called with a type that falls into the same
                // branch.
                string name = value.GetType().Name; // GetValue type name
                if (name.Contains(RegistryConfigurationSection.LIST_NAME))
                {
                    // The list's subkey is deleted and recreated before writing. Without that, a
                    // shorter list would leave stale entries behind, for example "Int32_3" left
                    // over from an earlier list of four.
                    using (RegistryKey keyList = RegistryUtility.CreateSubKey(this.sectionKey, keyName))
                    {
                        SetList(keyList, value);
                    }
                }
                else if (name.Contains(RegistryConfigurationSection.PAIR_NAME))
                {
                    CreatePair(sectionKey, keyName, value);
                }
                else
                {
                    SetGeneric(sectionKey, keyName, value);
                }
            }

            /// <summary>
            /// Set the given key to the specified object in the given Registry key.
            /// </summary>
            /// <param name="regKey">Windows registry key through which we want to set value.</param>
            /// <param name="value">List containing objects we want to store with given key attrbute name.</param>
            private void SetList(RegistryKey regKey, object value)
            {
                // To make sure that the list is not overwritten, we append the index of each entry in the list to the key Name 
                // While setting a value
                IList listOfType = (IList)value;

                int index = 0;
                foreach (object listItem in listOfType)
                {
                    string name = listItem.GetType().Name;
                    if (name.Contains(RegistryConfigurationSection.LIST_NAME))
                    {
                        // Nested lists become subkeys named List_0, List_1 and so on, each holding
                        // its own entries.
                        using (RegistryKey keyList = RegistryUtility.CreateSubKey(regKey, "List_" + index.ToString()))
                        {
                            SetList(keyList, listItem);
                        }
                    }
                    else
                    {
                        if (name.Contains(RegistryConfigurationSection.PAIR_NAME))
                        {
                            CreatePair(regKey, "KeyValuePair_" + index.ToString(), listItem);
                        }
                        else
                        {
                            SetGeneric(regKey, name + "_" + index.ToString(), listItem);
                        }
                    }

                    ++index;
                }
            }

            /// <summary>
            /// Set the given key to the specified KeyValuePair in the given Registry key.
            /// </summary>
            /// <param name="regKey">Windows registry key through which we want to set value.</param>
            /// <param name="keyName">Key for which we want to set value.</param>
            /// <param name="value">Value we want to store against key.</param>
            private static void CreatePair(RegistryKey regKey, string keyName, object value)
            {
                KeyValuePair<string, string> pair = (KeyValuePair<string, string>)value;
                // A pair is stored as one string, "key|value". Neither part is escaped, so a '|'
                // inside the key or value changes how GetPair splits it.
                regKey.SetValue(keyName, string.Format("{0}{1}{2}", pair.Key, SPLIT, pair.Value));
            }

            /// <summary>
            /// Gets the generic datatype object at given key.
            /// </summary>
            /// <param name="pSectionKey">Windows registry key through which we want to get value.</param>
            /// <param name="keyName">Key for which we want to get value.</param>
            /// <param name="valueType">Type of value we want to get.</param>
            /// <returns>Object that is set to be returned.</returns>
            private static object GetGeneric(RegistryKey pSectionKey, string keyName, Type valueType)
            {
                string msg = "Key " + keyName + " could not be retrieved, conversion failed for " + valueType.ToString();

                object returnObj = pSectionKey.GetValue(keyName);
                if (returnObj == null)
                {
                    return null;
                }

                // Special path for non string and basic datatypes (suitable for primitive serialization)
                string typeName = valueType.Name;
                try
                {
                    // The Contains checks run in a fixed order: Boolean, then Int32, then String.
                    // Any other type, including Int64 or an enum, falls through to XML
                    // deserialization.
                    if (typeName.Contains(typeof(bool).Name))
                    {
                        // SetGeneric writes bools as the strings "True" and "False", which
                        // Convert.ToBoolean parses back.
                        return Convert.ToBoolean(returnObj);
                    }

                    if (typeName.Contains(typeof(int).Name)) 
                    {
                        // Ints are written as DWord, so the value normally arrives here already
                        // boxed as an int. A string value also converts if it is numeric, and
                        // otherwise raises a FormatException.
                        return Convert.ToInt32(returnObj);
                    }

                    if (typeName.Contains(typeof(string).Name))
                    {
                        return Convert.ToString(returnObj);
                    }
                }
                catch (FormatException)
                {
                    throw new ConfigurationSourceException(msg);
                }

                // Special case for primitives had been handled, go for object serialization now
                try
                {
                    XmlSerializer xmlSerial = new XmlSerializer(valueType);

                    // Needed to be backward compatible (bool), the boolean serialization is non-compliant:
                    // the boolean member needs to be converted back to lowercase (such as "True" to "true", "true" need to pass unmodified)
                    // Only whole element values are converted, so text such as an SSID "TrueNet" stays as it is.
                    string str = Regex.Replace((string)returnObj, ">True<", ">true<");
                    str = Regex.Replace(str, ">False<", ">false<"); // will not replace "false"
                    using (StringReader reader = new StringReader(str))
                    {
                        // After all error case, get the configuration item for the given Value, its an object and we need to deserialize it
                        returnObj = xmlSerial.Deserialize(reader);
                    }
                }
                catch (Exception)
                {
                    return null;
                }

                return returnObj;
            }

            /// <summary>
            /// Sets the generic datatype object at given key.
            /// </summary>
            /// <param name="pSectionKey">Windows registry key through which we want to set value.</param>
            /// <param name="keyName">Key for which we want to set value.</param>
            /// <param name="value">Value we want to store against key.</param>
            private static void SetGeneric(RegistryKey pSectionKey, string keyName, object value)
            {
                string typeName = value.GetType().Name;
                // Bools are deliberately stored as REG_SZ text rather than DWord, so GetGeneric
                // reads them through Convert.ToBoolean.
                if (typeName.Contains(typeof(bool).Name) || typeName.Contains(typeof(string).Name))
                {
                    pSectionKey.SetValue(keyName, value.ToString(), RegistryValueKind.String);
                }
                else if (typeName.Contains(typeof(int).Name))
                {
                    pSectionKey.SetValue(keyName, value, RegistryValueKind.DWord);
                }
                else
                {
                    try
                    {
                        // Generic save for all other object types which we are unaware of at the moment
                        XmlSerializer xmlSerial = new XmlSerializer(value.GetType());
                        // Utf8StringWriter makes the serializer write encoding="utf-8" in its
                        // declaration. That makes the declaration match XML_DECLARATION exactly,
                        // so the Replace below can strip it.
                        using (Utf8StringWriter writer = new Utf8StringWriter())
                        {
                            // Special Namespace is used to avoid xmlns:xsi, xmlns:xsd in XmlSerializer
                            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                            // An empty prefix mapped to an empty namespace stops the serializer
                            // from emitting the xmlns:xsi and xmlns:xsd attributes on the root
                            // element.
                            ns.Add(string.Empty, string.Empty);

                            // Serialize
                            xmlSerial.Serialize(writer, value, ns);

                            // XDeclaration is auto inserted, need to remove which is included in utf8, otherwise deserialization fails because of invalid syntax
                            pSectionKey.SetValue(keyName, writer.ToString().Replace(XML_DECLARATION, ""), RegistryValueKind.String);
                        }
                    }
                    catch (Exception)
                    {
                        string msg = "Key " + keyName + " could not be stored, No defined converter for type " + typeName;
                        throw new ConfigurationSourceException(msg);
                    }
                }
            }
        }

        #endregion
    }
}

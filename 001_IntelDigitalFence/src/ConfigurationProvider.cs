/*
 * Reads and writes the program's network, timing and custom-action settings through an
 * IConfigurationSource, with a getter and setter for each setting. Getters read a section, and
 * sometimes a subsection, and fall back to a fixed default when the source throws a
 * ConfigurationSourceException: true, false, 900, an empty list or an empty string. Several list
 * getters also drop blanks and keep only the first of each duplicate. Every setter gets its target
 * through SafeGetSection, which creates missing sections and subsections, then writes and calls
 * Save, so each change is persisted at once. The single-flag setters and the sleep setter go
 * through SetKeyIfUnexistent, and the Add/Remove helpers read the current list, change it and
 * write the whole list back.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
namespace Intel.DigitalFence
{
    public class ConfigurationProvider
    {
			#region members
      private const string SECTION_NETWORK = "Network";
      private const string SECTION_TIME = "Time";

      private const string KEY_WORK_W_NETWORK = "WorkWirelessNetwork";
      private const string KEY_HOME_W_NETWORK = "HomeWirelessNetwork";
      private const string KEY_ALLOW_ONLY_SECURE_NETWORKS = "AllowOnlySecureNetworks";
      private const string KEY_CHECK_DOMAIN_CONTROLLER = "CheckDomainController";
      private const string KEY_ALLOW_WIRED_NETWORK = "AllowWiredNetwork";
      private const string KEY_WORK_ZONE_DETECTION = "WorkZoneDetectionEnabled";
      private const string KEY_HOME_ZONE_DETECTION = "HomeZoneDetectionEnabled";
      private const string KEY_PERIODIC_WAKE_ENABLING = "PeriodicWakeEnabled";
      private const string KEY_SLEEP_DURATION_SECONDS = "S3SleepDurationSeconds";
      private const string KEY_SECURITY_W_NETWORK_AUTH = "AllowedAuthenticationAlgorithms";
      private const string KEY_SECURITY_W_NETWORK_CIPHER = "AllowedCipherAlgorithms";
      private const string KEY_SECURITY_SSID_BLACKLIST = "SSIDBlacklist";
      /// <summary>
      /// Subsections sit inside the Network section; the three AllowCheck keys below share one name
      /// but never clash, because each is read and written only in its own subsection.
      /// </summary>
      private const string SUBSECTION_DOMAIN_SUFFIX = "DomainSuffix";
      private const string KEY_CHECK_DOMAIN_SUFFIX = "AllowCheck";
      private const string KEY_DOMAIN_SUFFIX_LIST = "SuffixList";
      private const string SUBSECTION_DNS_SERVERS = "DNSServers";
      private const string KEY_CHECK_DNS_SERVERS = "AllowCheck";
      private const string KEY_DNS_SERVERS_LIST = "DNSList";
      private const string SUBSECTION_IP_SUBNETS = "IPSubnets";
      private const string KEY_CHECK_IP_SUBNETS = "AllowCheck";
      private const string KEY_IP_SUBNETS_LIST = "SubnetsList";
      private const string SECTION_CUSTOM_ACTION = "CustomAction";
      private const string SUBSECTION_CUSTOM_ACTION_CONFIG = "Config";
      private const string KEY_CUSTOM_ACTION_LIB_PATH = "LibrariesPath";
      private const string KEY_CUSTOM_ACTION_CONFIG_POWERSHELL = "PowerShell";
      /// <summary>
      /// An empty subsection name means the section itself, because SafeGetSection skips the
      /// subsection lookup for null or empty names.
      /// </summary>
      private const string DEFAULT_SUBSECTION = "";
      /// <summary>
      /// Seconds returned by GetSleepDurationSeconds when the value can't be read or is stored as
      /// 0.
      /// </summary>
      private const int DEFAULT_PERIODIC_WAKE = 900;
      /// <summary>
      /// All reads and writes go through this source; the provider holds no cached values of its
      /// own.
      /// </summary>
      private IConfigurationSource source = null;
      #endregion members

      public ConfigurationProvider(IConfigurationSource source)
      {
        this.source = source;
      }
			#region Private Methods
      /// <summary>
      /// Writes value under key when forceOverwrite is true or when the key can't be read back as
      /// value's runtime type; otherwise the stored value is left alone. SafeGetSection creates the
      /// section path first, so the write always has a target. Example: with forceOverwrite false
      /// and a stored value readable as bool, nothing changes; with the key missing, the bool is
      /// written. Setters pass overwriteIfExist here, so false means seed-only.
      /// </summary>
      private void SetKeyIfUnexistent(string section, string subsection, string key, object value, bool forceOverwrite = false)
      {
        bool doOverwrite = forceOverwrite;

        IConfigurationSection cSection = SafeGetSection(section, subsection);
        try
        {
          // Get<T> is generic, so reflection builds Get<bool>, Get<int> and so on from the boxed
          // value's type; the result is discarded, since only whether the read throws matters.
          MethodInfo generic = typeof(IConfigurationSection).GetMethod("Get").MakeGenericMethod(value.GetType());
          generic.Invoke(cSection, new object[] { key });
        }
        catch (Exception exc)
        {
          // Any failure counts as absent: a missing key, a value of another type, and the
          // TargetInvocationException that Invoke wraps around them all lead to a write.
          doOverwrite = true;
        }
        finally
        {
          // Runs after either path; an exception thrown by Set here is not caught and reaches the
          // calling setter.
          if (doOverwrite)
          {
            cSection.Set(key, value);
          }
        }
      }

      /// <summary>
      /// Returns the section, or its named subsection when subsection is non-empty, creating
      /// whichever is missing through SetSection or SetSubSection so that setters always get
      /// something to write to.
      /// </summary>
      private IConfigurationSection SafeGetSection(string section, string subsection = DEFAULT_SUBSECTION)
      {
        IConfigurationSection result = null;
        try
        {
          result = source.GetSection(section);
          if (!String.IsNullOrEmpty(subsection))
          {
            try
            {
              // Any exception from GetSubSection is taken to mean the subsection is missing, and
              // it is created.
              result = result.GetSubSection(subsection);
            }
            catch (Exception exc)
            {
              if (!String.IsNullOrEmpty(subsection))
              {
                result = result.SetSubSection(subsection);
              }
            }
          }
        }
        catch (ConfigurationSectionNotFoundException exc)
        {
          // Only a missing section is handled here; other exceptions from GetSection propagate. A
          // freshly created section has no subsections, so the subsection is created directly
          // without trying to read it.
          result = source.SetSection(section);
          if (!String.IsNullOrEmpty(subsection))
          {
            result = result.SetSubSection(subsection);
          }
        }

        return result;
      }

			#endregion Private Methods

			#region Work & Home Networks
      #region Work
			public List<WirelessData> GetWorkWirelessNetworks()
			{
				return GetWirelessNetworks(KEY_WORK_W_NETWORK);
			}

			/// <summary>
			/// Replaces the whole work list and saves; source errors propagate from
			/// SetWirelessNetworks instead of being swallowed.
			/// </summary>
			public void SetWorkWirelessNetworks(List<WirelessData> list)
			{
				SetWirelessNetworks(KEY_WORK_W_NETWORK, list);
			}
			#endregion Work
			#region Home
			public List<WirelessData> GetHomeWirelessNetworks()
			{
				return GetWirelessNetworks(KEY_HOME_W_NETWORK);
			}

      /// <summary>
      /// Add a new network to the home wireless networks list in the configuration file
      /// </summary>
      /// <param name="network">the network to add</param>
		  public void AddHomeWirelessNetwork(WirelessData network)
		  {
			  // No duplicate check is made before adding; a second entry with the same SSID is
			  // written, but the next read keeps only the first one.
			  List<WirelessData> list = GetWirelessNetworks(KEY_HOME_W_NETWORK, true);
        list.Add(network);
        SetWirelessNetworks(KEY_HOME_W_NETWORK, list);
		  }

      /// <summary>
      /// Removes a network from the home wireless network list. It that a network with this ssid is no present in the list, 
      /// no action will be performed
      /// </summary>
      /// <param name="network">the network to remove</param>
      public void RemoveHomeWirelessNetwork(WirelessData network)
      {
        List<WirelessData> list = GetWirelessNetworks(KEY_HOME_W_NETWORK, true);
        // Remove relies on WirelessData's equality and drops only the first match; the list is
        // written and saved back even when nothing matched.
        list.Remove(network);
        SetWirelessNetworks(KEY_HOME_W_NETWORK, list);
      }

      public void SetHomeWirelessNetworks(List<WirelessData> list)
		  {
			  SetWirelessNetworks(KEY_HOME_W_NETWORK, list);
		  }
			#endregion Home
			#endregion Work & Home Networks

			#region Security
      #region Authentication
      /// <summary>
      /// Get the list of authorized authentication algorithms
      /// </summary>
      /// <returns>List of Dot11AuthenticationAlgorithm with all authentication algorithms 
      /// allowed by company policy </returns>
      public List<int> GetAllowedAuthenticationAlgorithms()
      {
        List<int> algorithmsList = new List<int>();
        try
        {
          // Keeps the first occurrence of each stored value in stored order, then drops any value
          // that isn't a member of Dot11AuthenticationAlgorithm. Example: stored [3, 3, 5] gives
          // [3] if 3 is a member and 5 is not.
          algorithmsList = source.GetSection(SECTION_NETWORK).Get<List<int>>(KEY_SECURITY_W_NETWORK_AUTH)
                                            .GroupBy(x => x.ToString())
                                            .Select (y => y.First()).Where(i => Enum.GetValues(typeof(Dot11AuthenticationAlgorithm)).Cast<int>().Contains(i)).ToList();
        }
        catch (ConfigurationKeyNotFoundException exc)
        {
          //the key is not yet in the configuration file
        }
        catch (ConfigurationSourceException exc)
        {
          // A missing key returns the empty list silently; other source errors are logged and also
          // give an empty list.
          Logger.WriteErrorToEventViewer(string.Format("Configuration Provider: could not get authentication algorithms, error: {0}", exc.Message));
        }

        return algorithmsList;
      }

      /// <summary>
      /// Set the authentication algorithms list
      /// </summary>
      /// <param name="algorithmsList">List of Dot11AuthenticationAlgorithm to be allowed</param>
      public void SetAllowedAuthenticationAlgorithms(List<int> algorithmsList)
      {
        try
        {
          // The list is stored as given, duplicates and undefined values included; filtering
          // happens only when reading.
          SafeGetSection(SECTION_NETWORK).Set(KEY_SECURITY_W_NETWORK_AUTH, algorithmsList);          
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {
          Logger.WriteErrorToEventViewer(string.Format("Configuration Provider: could not set Authentication Algorithms list, error: {0}", exc.Message));
        }
      } 
      #endregion Authentication
      #region Ciphers
      /// <summary>
      /// Get the list of authorized cipher algorithms
      /// </summary>
      /// <returns>List of Dot11CipherAlgorithm with all cipher algorithms 
      /// allowed by company policy </returns>
      public List<int> GetAllowedCipherAlgorithms()
      {
        List<int> algorithmsList = new List<int>();
        try
        {
          // Same dedupe and enum filter as the authentication list, checked against
          // Dot11CipherAlgorithm; there is no separate silent case for a missing key, so any
          // ConfigurationSourceException is logged before the empty list is returned.
          algorithmsList = source.GetSection(SECTION_NETWORK).Get<List<int>>(KEY_SECURITY_W_NETWORK_CIPHER)
                                            .GroupBy(x => x.ToString())
                                            .Select(y => y.First()).Where(i => Enum.GetValues(typeof(Dot11CipherAlgorithm)).Cast<int>().Contains(i)).ToList();
        }
        catch (ConfigurationSourceException exc)
        {
          Logger.WriteErrorToEventViewer(string.Format("Configuration Provider: could not get Cipher algorithms, error: {0}", exc.Message));
        }

        return algorithmsList;
      }

      /// <summary>
      /// Set the cipher algorithms list
      /// </summary>
      /// <param name="cipherList">List of Dot11CipherAlgorithm to be allowed</param>
      public void SetAllowedCipherAlgorithms(List<int> cipherList)
      {
        try
        {
          SafeGetSection(SECTION_NETWORK).Set(KEY_SECURITY_W_NETWORK_CIPHER, cipherList);          
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {
          Logger.WriteErrorToEventViewer(string.Format("Configuration Provider: could not set Cipher Algorithms list, error: {0}", exc.Message));
        }
      } 
      #endregion Ciphers
      #region Blacklist

      /// <summary>
      /// Sets the SSID blacklist, all ssids separated by '|' will be blocked
      /// </summary>
      /// <param name="blacklist">SSID blacklist</param>
      public void SetSSIDBlacklist(List<string> blacklist)
      {
        try
        {
          // The list is stored as one string, e.g. ["lab", "guest"] becomes "lab|guest"; an empty
          // list stores an empty string, which reads back as an empty list.
          string blacklistString = String.Join("|", blacklist);
          SafeGetSection(SECTION_NETWORK).Set(KEY_SECURITY_SSID_BLACKLIST, blacklistString);
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {
          Logger.WriteErrorToEventViewer(string.Format("Configuration Provider: could not set SSID blacklist, error: {0}", exc.Message));
        }
      }

      public void AddSSIDToBlacklist(string ssid)
      {
        // Null or empty SSIDs are ignored, since the reader would drop them anyway.
        if(string.IsNullOrEmpty(ssid))
        {
          return;
        }

        // An SSID already present is appended again, but the next read collapses it back to one
        // entry.
        List<string> list = GetSSIDBlacklist(true);
        list.Add(ssid);
        SetSSIDBlacklist(list);
      }

      public void RemoveSSIDFromBlacklist(string ssid)
      {
        if (string.IsNullOrEmpty(ssid))
        {
          return;
        }

        List<string> list = GetSSIDBlacklist(true);
        // Comparison is ordinal and case-sensitive; because the read already removed duplicates,
        // at most one entry matches. When nothing matches, the list is still rewritten and saved.
        list.Remove(ssid);
        SetSSIDBlacklist(list);
      }
      /// <summary>
      /// Get the SSIDs with will be blocked from being connected
      /// </summary>
      /// <param name="rethrowReadError">true to rethrow a source error other than a missing key or section</param>
      /// <returns>List of blocked SSID, if no key is found, an empty list is returned</returns>
      public List<string> GetSSIDBlacklist(bool rethrowReadError = false)
      {
        List<string> ssidList = new List<string>();
        // GetStringValue returns an empty string on a source error, unless rethrowReadError is set,
        // so a failure to read yields an empty list.
        string value = GetStringValue(SECTION_NETWORK, KEY_SECURITY_SSID_BLACKLIST, rethrowReadError);
        if (!string.IsNullOrEmpty(value))
        {
          var array = value.Split('|');
          if (array != null)
          {
            ssidList = array.ToList();
          }
        }

        // Empty segments come from leading, trailing or doubled separators. Example: "a||b|a"
        // splits to [a, "", b, a], loses the empty entry, then keeps first occurrences to give [a,
        // b].
        ssidList.RemoveAll(item => string.IsNullOrEmpty(item));
        ssidList = ssidList.GroupBy(x => x.ToString()).Select(y => y.First()).ToList();
        return ssidList;
      }
      #endregion Blacklist

      #region Secure Network
      /// <summary>
      /// Checks in the configuration if the wireless networks allowed must have good security enabled
      /// </summary>
      /// <returns>Returns if the only allowed wireless networks are those with good security</returns>
			public bool OnlySecureNetworksAllowed()
			{
				// Defaults to true when the key or section can't be read, so an empty
				// configuration reports true.
				bool value = true;
				try
				{
					value = source.GetSection(SECTION_NETWORK).Get<bool>(KEY_ALLOW_ONLY_SECURE_NETWORKS);
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value;
			}

      public void SetOnlySecureNetworksAllowed(bool value, bool overwriteIfExist = true)
      {
        try
        {
          // With overwriteIfExist false, only a key not yet readable as bool is written, which
          // seeds a default without replacing a configured choice; Save runs in both cases and its
          // errors are swallowed.
          SetKeyIfUnexistent(SECTION_NETWORK, DEFAULT_SUBSECTION, KEY_ALLOW_ONLY_SECURE_NETWORKS, value, overwriteIfExist);          
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }
      #endregion Secure Network
			#endregion Security

			#region Domain Controller
      /// <summary>
      /// Like the other single flags in the Network section, a read failure yields true.
      /// </summary>
      public bool IsDomainControllerEnabled()
      {
        bool value = true;
        try
        {
          value = source.GetSection(SECTION_NETWORK).Get<bool>(KEY_CHECK_DOMAIN_CONTROLLER);
        }
        catch (ConfigurationSourceException exc)
        {

        }

        return value;
      }

      public void SetDomainControllerEnabled(bool value, bool overwriteIfExist = true)
      {
        try
        {
          SetKeyIfUnexistent(SECTION_NETWORK, DEFAULT_SUBSECTION, KEY_CHECK_DOMAIN_CONTROLLER, value, overwriteIfExist);            
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }
			#endregion Domain Controller

			#region Wired Network
			public bool IsWiredNetworkAllowed()
			{
				bool value = true;
				try
				{
					value = source.GetSection(SECTION_NETWORK).Get<bool>(KEY_ALLOW_WIRED_NETWORK);
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value;
			}

      public void SetWiredNetworkAllowed(bool value, bool overwriteIfExist = true)
      {
        try
        {
          SetKeyIfUnexistent(SECTION_NETWORK, DEFAULT_SUBSECTION, KEY_ALLOW_WIRED_NETWORK, value, overwriteIfExist);
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }
			#endregion Wired Network

			#region Domain Suffix
      /// <summary>
      /// The subsection checks default to false, unlike the top-level Network flags, so a missing
      /// DomainSuffix subsection or key reads as disabled.
      /// </summary>
      public bool CheckDomainSuffix()
			{
				bool value = false;
				try
				{
					value = source.GetSection(SECTION_NETWORK).GetSubSection(SUBSECTION_DOMAIN_SUFFIX).Get<bool>(KEY_CHECK_DOMAIN_SUFFIX);
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value;
			}

			public void SetIsCheckDomainSuffixEnabled(bool value, bool overwriteIfExist = true)
			{
				try
				{
          // The flag sits in the DomainSuffix subsection, which SetKeyIfUnexistent creates through
          // SafeGetSection if needed.
          SetKeyIfUnexistent(SECTION_NETWORK, SUBSECTION_DOMAIN_SUFFIX, KEY_CHECK_DOMAIN_SUFFIX, value, overwriteIfExist);              					
					source.Save();
				}
				catch (ConfigurationSourceException exc)
				{

				}
			}

			public List<string> GetDomainSuffixList()
			{
				List<string> value = new List<string>();
				try
				{
					// Null or empty suffixes are dropped and the first of each duplicate is kept,
					// in stored order; if Get returns null, null is returned rather than the empty
					// list.
					value = source.GetSection(SECTION_NETWORK).GetSubSection(SUBSECTION_DOMAIN_SUFFIX).Get<List<string>>(KEY_DOMAIN_SUFFIX_LIST);
					if (value != null)
					{
						value.RemoveAll(item => String.IsNullOrEmpty(item));
						value = value.GroupBy(x => x.ToString()).Select(y => y.First()).ToList();
					}
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value;
			}

			public void SetDomainSuffixList(List<string> list)
			{
				try
				{
					// Stored as given; blanks and duplicates are removed only on read.
					SafeGetSection(SECTION_NETWORK, SUBSECTION_DOMAIN_SUFFIX).Set(KEY_DOMAIN_SUFFIX_LIST, list);          
					source.Save();
				}
				catch (ConfigurationSourceException exc)
				{

				}
			}
			#endregion Domain Suffix

			#region DNS Servers
      public bool CheckDNSServers()
			{
				bool value = false;
				try
				{
					value = source.GetSection(SECTION_NETWORK).GetSubSection(SUBSECTION_DNS_SERVERS).Get<bool>(KEY_CHECK_DNS_SERVERS);
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value;
			}

			public void SetIsCheckDNSServersEnabled(bool value, bool overwriteIfExist = true)
			{
				try
				{
          SetKeyIfUnexistent(SECTION_NETWORK, SUBSECTION_DNS_SERVERS, KEY_CHECK_DNS_SERVERS, value, overwriteIfExist);
					source.Save();
				}
				catch (ConfigurationSourceException exc)
				{

				}
			}

			public List<string> GetDNSServersList()
			{
				List<string> value = new List<string>();
				try
				{
					// Same cleaning as the domain suffix list: blanks dropped, first of each
					// duplicate kept, and null passed through if Get yields it.
					value = source.GetSection(SECTION_NETWORK).GetSubSection(SUBSECTION_DNS_SERVERS).Get<List<string>>(KEY_DNS_SERVERS_LIST);
					if (value != null)
					{
						value.RemoveAll(item => String.IsNullOrEmpty(item));
						value = value.GroupBy(x => x.ToString()).Select(y => y.First()).ToList();
					}
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value;
			}

			public void SetDNSServersList(List<string> list)
			{
				try
				{
					SafeGetSection(SECTION_NETWORK, SUBSECTION_DNS_SERVERS).Set(KEY_DNS_SERVERS_LIST, list);          
					source.Save();
				}
				catch (ConfigurationSourceException exc)
				{

				}
			}
			#endregion DNS Servers

			#region IP Subnets
      public bool CheckIPSubnets()
			{
				bool value = false;
				try
				{
					value = source.GetSection(SECTION_NETWORK).GetSubSection(SUBSECTION_IP_SUBNETS).Get<bool>(KEY_CHECK_IP_SUBNETS);
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value;
			}

			public void SetIsCheckIPSubnetsEnabled(bool value, bool overwriteIfExist = true)
			{
				try
				{
          SetKeyIfUnexistent(SECTION_NETWORK, SUBSECTION_IP_SUBNETS, KEY_CHECK_IP_SUBNETS, value, overwriteIfExist);
					source.Save();
				}
				catch (ConfigurationSourceException exc)
				{

				}
			}

			public List<Subnet> GetIPSubnetsList()
			{
				List<Subnet> value = new List<Subnet>();
				try
				{
					// Returned without filtering, so entries may have a null Mask or
					// NetworkAddress; GetIPSubnetsAsStringList removes those.
					value = source.GetSection(SECTION_NETWORK).GetSubSection(SUBSECTION_IP_SUBNETS).Get<List<Subnet>>(KEY_IP_SUBNETS_LIST);
				}
				catch (ConfigurationSourceException exc)
				{
				}

				return value;
			}

			public List<SubnetString> GetIPSubnetsAsStringList()
			{
				List<Subnet> value = GetIPSubnetsList();
				// Entries missing either part are removed before ToString is called on them.
				value.RemoveAll(subnet => subnet.Mask == null || subnet.NetworkAddress == null);
				List<SubnetString> ipSubnetsStringList = new List<SubnetString>();
				value.ForEach(item => 
					{
						ipSubnetsStringList.Add(new SubnetString(item.NetworkAddress.ToString(), item.Mask.ToString()));
					});

					// Duplicates are judged by the text SubnetString.ToString gives, and the first
					// is kept, so two Subnet entries with equal text collapse to one.
					ipSubnetsStringList = ipSubnetsStringList.GroupBy(x => x.ToString()).Select(y => y.First()).ToList();

				return ipSubnetsStringList;
			}

			public void SetIPSubnetsList(bool allowCheck, List<Subnet> subnetList)
			{
				try
				{
					// Unlike the other flag setters, this writes AllowCheck unconditionally
					// together with the list and saves once after both; the second SafeGetSection
					// finds the subsection the first one created.
					SafeGetSection(SECTION_NETWORK, SUBSECTION_IP_SUBNETS).Set(KEY_CHECK_IP_SUBNETS, allowCheck);
					SafeGetSection(SECTION_NETWORK, SUBSECTION_IP_SUBNETS).Set(KEY_IP_SUBNETS_LIST, subnetList); 
					source.Save();
				}
				catch (ConfigurationSourceException exc)
				{

				}
			}
			#endregion IP Subnets

      #region Wake Up Work Zone timer
      /// <summary>
      /// Work zone detection defaults to true on a read failure, like the top-level Network flags.
      /// </summary>
      public bool IsWorkZoneDetectionEnabled()
      {
        bool enable = true;
        try
        {
          enable = source.GetSection(SECTION_NETWORK).Get<bool>(KEY_WORK_ZONE_DETECTION);
        }
        catch (ConfigurationSourceException exc)
        {

        }

        return enable;
      }

      public void SetWorkZoneDetectionEnabled(bool value, bool overwriteIfExist = true)
      {
        try
        {
          SetKeyIfUnexistent(SECTION_NETWORK, DEFAULT_SUBSECTION, KEY_WORK_ZONE_DETECTION, value, overwriteIfExist);           
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }

			public void SetPeriodicWakeEnabled(bool value, bool overwriteIfExist = true)
			{
				try
				{
          // The periodic-wake flag and the sleep duration live in the Time section, not Network.
          SetKeyIfUnexistent(SECTION_TIME, DEFAULT_SUBSECTION, KEY_PERIODIC_WAKE_ENABLING, value, overwriteIfExist);         
					source.Save();
				}
				catch (ConfigurationSourceException exc)
				{

				}
			}

			/// <summary>
			/// Periodic wake also defaults to true when the Time section or key can't be read.
			/// </summary>
			public bool IsPeriodicWakeEnabled()
			{
				bool value = true;
				try
				{
					value = source.GetSection(SECTION_TIME).Get<bool>(KEY_PERIODIC_WAKE_ENABLING);
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value;
			}

			public void SetSleepDurationSeconds(int seconds, bool overwriteIfExist = true)
			{
        try
        {
          // With overwriteIfExist false, the key is written only if it can't be read as int. No
          // range check is made, so zero or negative values are stored as given.
          SetKeyIfUnexistent(SECTION_TIME, DEFAULT_SUBSECTION, KEY_SLEEP_DURATION_SECONDS, seconds, overwriteIfExist);          
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }

			public int GetSleepDurationSeconds()
			{
				// The fallback applies both when the read fails and when the stored value is 0:
				// stored 0 gives 900, stored 60 gives 60, and a negative value is returned
				// unchanged.
				int value = DEFAULT_PERIODIC_WAKE;
				try
				{
					value = source.GetSection(SECTION_TIME).Get<int>(KEY_SLEEP_DURATION_SECONDS);
					if (value == 0)
					{
						value = DEFAULT_PERIODIC_WAKE;
					}
				}
				catch (ConfigurationSourceException exc)
				{

				}

				return value; 
			}
      #endregion Wake Up Work Zone timer

      #region Home Zone Detection
      /// <summary>
      /// Same default of true as work zone detection.
      /// </summary>
      public bool IsHomeZoneDetectionEnabled()
      {
        bool enable = true;
        try
        {
          enable = source.GetSection(SECTION_NETWORK).Get<bool>(KEY_HOME_ZONE_DETECTION);
        }
        catch (ConfigurationSourceException exc)
        {

        }

        return enable;
      }

      public void SetHomeZoneDetectionEnabled(bool value, bool overwriteIfExist = true)
      {
        try
        {
          SetKeyIfUnexistent(SECTION_NETWORK, DEFAULT_SUBSECTION, KEY_HOME_ZONE_DETECTION, value, overwriteIfExist);          
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }
			#endregion Home Zone Detection

			#region Private Methods
      private string GetStringValue(string section, string value, bool rethrowReadError = false)
      {
        try
        {
          // The parameter named value is the key to read. Whatever Get returns, null included, is
          // passed through; GetSSIDBlacklist treats null like empty.
          return source.GetSection(section).Get<string>(value);
        }
        catch (ConfigurationSourceException exc)
        {
          // Add and Remove write the value back, so for them a value that can't be read is not an
          // empty one.
          if (rethrowReadError && !(exc is ConfigurationKeyNotFoundException) && !(exc is ConfigurationSectionNotFoundException))
          {
            throw;
          }

          return string.Empty;
        }
      }

      private List<WirelessData> GetWirelessNetworks(string type, bool rethrowReadError = false)
      {
        List<WirelessData> wirelessList = new List<WirelessData>();
        try
        {
          // A missing key leaves the empty list; if Get yields null, null is returned and the
          // cleanup is skipped.
          wirelessList = source.GetSection(SECTION_NETWORK).Get<List<WirelessData>>(type);
          if (wirelessList != null)
          {
            // Grouping by SSID keeps the first network per SSID, compared case-sensitively;
            // entries whose SSID is null or whitespace are then removed. Example: [A, B, C] where
            // A and B share an SSID and C's is blank gives [A].
            wirelessList = wirelessList.GroupBy(x => x.SSID).Select(y => y.First()).ToList();            
            wirelessList.RemoveAll(item => item.SSID == null || String.IsNullOrEmpty(item.SSID.Trim()));
          }
        }
        catch (ConfigurationKeyNotFoundException exc)
        {
          //the list could not be found in the file
        }        
        catch (ConfigurationSourceException exc)
        {
          // Add and Remove write the list back, so for them a list that can't be read is not an
          // empty one.
          if (rethrowReadError && !(exc is ConfigurationSectionNotFoundException))
          {
            throw;
          }
        }

        return wirelessList;
      }

      private void SetWirelessNetworks(string type, List<WirelessData> wirelessList)
      {
        try
        {
          SafeGetSection(SECTION_NETWORK).Set(type, wirelessList);
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {
          // Rethrown so callers see a failed write, unlike the other setters, which log or swallow
          // source errors.
          throw;
        }
      }
			#endregion Private Methods

      #region Saving configuration
      public void Save()
      {
        try
        {
          // Errors are swallowed, so a failed save leaves no trace here.
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }
			#endregion Saving configuration

      #region Custom Action

      #region Libraries path
      /// <summary>
      /// Get the list of the libraries (script source, not dll) used for the custom action
      /// </summary>
      /// <returns>List of strings, each of them being the full path to a library</returns>
      public List<string> GetCustomActionLibrariesPath()
      {
        List<string> list = new List<string>();
        try
        {
          // Returned as stored, with no dedupe or blank removal; null if Get yields null.
          list = source.GetSection(SECTION_CUSTOM_ACTION).Get<List<string>>(KEY_CUSTOM_ACTION_LIB_PATH);
        }
        catch (ConfigurationKeyNotFoundException exc)
        {
          //the list could not be found in the file
        }
        catch (ConfigurationSourceException exc)
        {

        }

        return list;
      }

      /// <summary>
      /// Set the list of libraries to be used in the custom action
      /// </summary>
      /// <param name="libs">List of strings, each of them being the full path to a library</param>
      public void SetCustomActionLibrariesPath(List<string> libs)
      {
        try
        {
          // SafeGetSection creates the CustomAction section if it is missing.
          SafeGetSection(SECTION_CUSTOM_ACTION).Set(KEY_CUSTOM_ACTION_LIB_PATH, libs);
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }
      #endregion Libraries path

      #region PowerShell script
      /// <summary>
      /// Get the PowerShell script to be run when a custom wake up must be performed
      /// </summary>
      /// <returns>String, containing the whole script to be run. If the field is not found, empty string is returned.</returns>
      public string GetPowerShellScript()
      {
        string script = "";
        try
        {
          // The script lives in the Config subsection of CustomAction; a missing key, or any other
          // ConfigurationSourceException, leaves the empty string.
          script = source.GetSection(SECTION_CUSTOM_ACTION)
                         .GetSubSection(SUBSECTION_CUSTOM_ACTION_CONFIG).Get<string>(KEY_CUSTOM_ACTION_CONFIG_POWERSHELL);
        }
        catch (ConfigurationKeyNotFoundException exc)
        {
          //the script could not be found in the file
        }
        catch (ConfigurationSourceException exc)
        {

        }

        return script;
      }

      /// <summary>
      /// Set the PowerShell script to be run when custom actions must be performed
      /// </summary>
      /// <param name="script">String containing the whole script of the custom action</param>
      public void SetPowerShellScript(string script)
      {
        try
        {
          // Creates CustomAction and its Config subsection as needed before writing the whole
          // script as one string.
          SafeGetSection(SECTION_CUSTOM_ACTION, SUBSECTION_CUSTOM_ACTION_CONFIG)
            .Set(KEY_CUSTOM_ACTION_CONFIG_POWERSHELL, script);
          source.Save();
        }
        catch (ConfigurationSourceException exc)
        {

        }
      }
      #endregion PowerShell script

      #endregion Custom Action
      
  }

	/// <summary>
	/// SafeGetSection creates a section only when GetSection throws
	/// ConfigurationSectionNotFoundException, and uses the section SetSection returns as the write
	/// target.
	/// </summary>
	public interface IConfigurationSource
	{
		IConfigurationSection GetSection(string key);
		IConfigurationSection SetSection(string key, IConfigurationSection section = null);
		void ClearSection(string key);
		void ClearAll();
		void Save();
	}

	public interface IConfigurationSection : IEquatable<IConfigurationSection>
	{
		IConfigurationSection GetSubSection(string key);
		IConfigurationSection SetSubSection(string key, IConfigurationSection section = null);
		/// <summary>
		/// Each getter above relies on Get throwing a ConfigurationSourceException for an absent or
		/// unreadable key to return its default, and SetKeyIfUnexistent treats any exception from
		/// it as absent.
		/// </summary>
		T Get<T>(string key);
		/// <summary>
		/// Set takes object, so lists, strings, ints and bools all pass through it, and their
		/// stored form is up to the implementation.
		/// </summary>
		void Set(string key, object value);
	}
}

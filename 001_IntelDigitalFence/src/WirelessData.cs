using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Intel.DigitalFence
{
    /// <summary>
    /// Data contract class for a wireless network: its SSID, profile name and security.
    /// Two networks are equal when their SSIDs are equal.
    /// </summary>
    [DataContract]
    public class WirelessData
    {
        #region Properties
        /// <summary>
        /// Gets or sets the SSID; empty when not connected.
        /// </summary>
        [DataMember]
        public string SSID { get; set; }

        /// <summary>
        /// Gets or sets the profile name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool SecurityEnabled { get; set; }

        [DataMember]
        public Dot11AuthenticationAlgorithm AuthenticationAlgorithm { get; set; }

        [DataMember]
        public Dot11CipherAlgorithm CipherAlgorithm { get; set; }
        #endregion Properties

        #region Constructors
        public WirelessData()
            : this(string.Empty, string.Empty)
        {
        }

        public WirelessData(string ssid, string name)
        {
            SSID = ssid;
            Name = name;
        }

        public WirelessData(string ssid, string name, bool securityEnabled,
            Dot11AuthenticationAlgorithm authenticationAlgorithm, Dot11CipherAlgorithm cipherAlgorithm)
            : this(ssid, name)
        {
            SecurityEnabled = securityEnabled;
            AuthenticationAlgorithm = authenticationAlgorithm;
            CipherAlgorithm = cipherAlgorithm;
        }
        #endregion Constructors

        /// <summary>
        /// A network is secure when security is enabled and both its algorithms are allowed.
        /// </summary>
        /// <param name="allowedAuthentication">List of Dot11AuthenticationAlgorithm values allowed</param>
        /// <param name="allowedCipher">List of Dot11CipherAlgorithm values allowed</param>
        public bool IsSecure(List<int> allowedAuthentication, List<int> allowedCipher)
        {
            return SecurityEnabled
                && allowedAuthentication.Contains((int)AuthenticationAlgorithm)
                && allowedCipher.Contains((int)CipherAlgorithm);
        }

        #region Equality
        public override bool Equals(object obj)
        {
            WirelessData other = obj as WirelessData;
            return other != null && string.Equals(SSID, other.SSID);
        }

        public override int GetHashCode()
        {
            return SSID == null ? 0 : SSID.GetHashCode();
        }
        #endregion Equality

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Stricter than WirelessData.Equals: the SSID, the security flag and both algorithms must match.
    /// </summary>
    public class WirelessDataComparer : IEqualityComparer<WirelessData>
    {
        public bool Equals(WirelessData x, WirelessData y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }

            return string.Equals(x.SSID, y.SSID)
                && x.SecurityEnabled == y.SecurityEnabled
                && x.AuthenticationAlgorithm == y.AuthenticationAlgorithm
                && x.CipherAlgorithm == y.CipherAlgorithm;
        }

        public int GetHashCode(WirelessData obj)
        {
            return obj.GetHashCode();
        }
    }
}

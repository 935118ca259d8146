namespace Intel.DigitalFence
{
    /// <summary>
    /// Authentication algorithms of a wireless network, with the values of Windows' DOT11_AUTH_ALGORITHM.
    /// </summary>
    public enum Dot11AuthenticationAlgorithm : int
    {
        InvalidAuthenticationAlgorithm = 0,
        AuthenticationAlgorithmOpen = 1,
        AuthenticationAlgorithmShared = 2,
        AuthenticationAlgorithmWPA = 3,
        AuthenticationAlgorithmWPAPSK = 4,
        AuthenticationAlgorithmWPANone = 5,
        AuthenticationAlgorithmWPA2 = 6,
        AuthenticationAlgorithmWPA2PSK = 7
    }

    /// <summary>
    /// Cipher algorithms of a wireless network, with the values of Windows' DOT11_CIPHER_ALGORITHM.
    /// </summary>
    public enum Dot11CipherAlgorithm : int
    {
        DOT11_CIPHER_ALGO_NONE = 0x00,
        DOT11_CIPHER_ALGO_WEP40 = 0x01,
        DOT11_CIPHER_ALGO_TKIP = 0x02,
        DOT11_CIPHER_ALGO_CCMP = 0x04,
        DOT11_CIPHER_ALGO_WEP104 = 0x05,
        DOT11_CIPHER_ALGO_BIP = 0x06,
        DOT11_CIPHER_ALGO_GCMP = 0x08,
        DOT11_CIPHER_ALGO_GCMP_256 = 0x09,
        DOT11_CIPHER_ALGO_CCMP_256 = 0x0a,
        DOT11_CIPHER_ALGO_BIP_GMAC_128 = 0x0b,
        DOT11_CIPHER_ALGO_BIP_GMAC_256 = 0x0c,
        DOT11_CIPHER_ALGO_BIP_CMAC_256 = 0x0d,
        DOT11_CIPHER_ALGO_WPA_USE_GROUP = 0x100,
        DOT11_CIPHER_ALGO_RSN_USE_GROUP = 0x100,
        DOT11_CIPHER_ALGO_WEP = 0x101,
        DOT11_CIPHER_ALGO_IHV_START = unchecked((int)0x80000000),
        DOT11_CIPHER_ALGO_IHV_END = unchecked((int)0xffffffff)
    }
}

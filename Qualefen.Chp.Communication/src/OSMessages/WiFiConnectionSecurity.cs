namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// Possible WiFi Connection Security options
    /// </summary>
    public enum WiFiConnectionSecurity
    {
        None = 0,
        /// <summary>
        /// The implicit values are WEP 1, WPA 2, WPA2 3 and WPA3 4.
        /// </summary>
        WEP,
        WPA,
        WPA2,
        WPA3,
    }
}

/*
 * Defines two enums: a programming state of idle or active, and WiFi connection security levels.
 */
using DordaVio.Toolset.Ethernet.OSMessages;

namespace DordaVio.Toolset.Ethernet.OSMessages
{
  public enum ProgrammingState
  {
    Idle,
    Active
  }

  public enum WiFiConnectionSecurity
  {
    None,
    WEP,
    WPA,
    WPA2,
    WPA3
  }
}

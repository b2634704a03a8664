using System;

namespace NAst.Common
{
  /// <summary>
  /// Carries the configuration that became active after a change; null when none matched.
  /// </summary>
  public class NAAConfigurationChangeEventArgs : EventArgs
  {
    NetworkConfiguration _config;
    /// <summary>
    /// Return or set the new active Network configuration
    /// </summary>
    public NetworkConfiguration ActiveConfiguration { get { return _config; } set { _config = value; } }

    internal NAAConfigurationChangeEventArgs(NetworkConfiguration activeConfiguration)
    {
      this._config = activeConfiguration;
    }
  }
}

/*
 * Switches the current user's Internet Settings proxy to a configured server on Connect and
 * restores the earlier settings on Disconnect. Connect records the registry's ProxyServer and
 * ProxyEnable values before overwriting them, and Disconnect writes them back only if Connect
 * changed them. SaveState and LoadState carry those recorded values and the changed flag through
 * an XML element, so a later instance can undo the change.
 */
using System;
using System.Xml;
using Microsoft.Win32;

namespace NAst.Common
{
    [Netlet("IEProxy")]
    public class ChangeIEProxyNetlet : INetlet
    {
        private string _proxyWhenEnabled;
        private string _oldProxy;
        private bool _oldProxyWasEnabled;
        private bool _wasChanged;

        #region INetlet Members

        public void Initialize(string configurationName, XmlElement config)
        {
            // A missing proxy attribute yields an empty string, which Connect treats the same as a
            // disabled proxy.
            _proxyWhenEnabled = config.GetAttribute("proxy");
            string disable = config.GetAttribute("disable");
            if (String.IsNullOrEmpty(disable))
            {
                return;
            }
            // Only the exact lower-case values "yes" or "true" clear the proxy; any other value,
            // such as "Yes", keeps the configured proxy.
            if (disable.Equals("yes", StringComparison.InvariantCulture)
                || disable.Equals("true", StringComparison.InvariantCulture))
            {
                _proxyWhenEnabled = null;
            }
        }

        public void Connect()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
            if (key != null)
            {
                // Store old values first
                _oldProxy = key.GetValue("ProxyServer", "") as string;
                int proxyEnabled = (int)key.GetValue("ProxyEnable", 0);
                _oldProxyWasEnabled = (proxyEnabled == 1);

                if (!String.IsNullOrEmpty(_proxyWhenEnabled))
                {
                    // Set new Values
                    _wasChanged = true;
                    key.SetValue("ProxyEnable", 1);
                    key.SetValue("ProxyServer", _proxyWhenEnabled);
                }
                else
                {
                    // With no proxy configured, Connect actively turns the proxy off and clears
                    // the server. The flag is still set, so Disconnect restores the old settings.
                    _wasChanged = true;
                    key.SetValue("ProxyEnable", 0);
                    key.SetValue("ProxyServer", "");
                }

                key.Close();
            }
        }

        public void Disconnect()
        {
            // Nothing is restored unless Connect reached the registry writes or loaded state said
            // so. A Disconnect with neither leaves the settings untouched.
            if (!_wasChanged)
            {
                return;
            }
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
            if (key != null)
            {
                // Restore old values
                key.SetValue("ProxyEnable", _oldProxyWasEnabled ? 1 : 0);
                key.SetValue("ProxyServer", _oldProxy);
                key.Close();
            }
        }

        public void SaveState(XmlElement elmToSaveTo)
        {
            elmToSaveTo.SetAttribute("newProxy", _proxyWhenEnabled);
            elmToSaveTo.SetAttribute("oldProxy", _oldProxy);
            elmToSaveTo.SetAttribute("oldProxyWasEnabled", _oldProxyWasEnabled.ToString());
            elmToSaveTo.SetAttribute("wasChanged", _wasChanged.ToString());
        }

        /// <summary>
        /// Loads previous state from 'elementToLoadFrom'
        /// </summary>
        /// <param name="elmToLoadFrom"></param>
        public void LoadState(XmlElement elmToLoadFrom)
        {
            _proxyWhenEnabled = elmToLoadFrom.GetAttribute("newProxy");
            _oldProxy = elmToLoadFrom.GetAttribute("oldProxy");
            _wasChanged = false;
            _oldProxyWasEnabled = false;
            // TryParse leaves each flag false when its attribute is missing or is not a boolean. A
            // state element without these attributes therefore makes Disconnect do nothing.
            Boolean.TryParse(elmToLoadFrom.GetAttribute("oldProxyWasEnabled"), out _oldProxyWasEnabled);
            Boolean.TryParse(elmToLoadFrom.GetAttribute("wasChanged"), out _wasChanged);

        }

        #endregion

    }
}

/*
 * Checks whether any network interface on the machine lists a configured address among its DHCP
 * servers. Initialize takes the address from the address attribute, or from value when that is
 * empty. Test then scans each interface's DHCP server list until it finds a match.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;

namespace NAst.Common
{
    class DhcpServerTester : INetworkTest
    {
        private IPAddress _dhcpServerAddress;

        #region INetworkTest Members

        public void Initialize(string configurationName, XmlElement config)
        {
            // Get dhcp server IP address
            string dhcpServerAddress = config.GetAttribute("address");
            if (String.IsNullOrEmpty(dhcpServerAddress))
            {
                dhcpServerAddress = config.GetAttribute("value");
            }

            if (!String.IsNullOrEmpty(dhcpServerAddress))
            {
                // IPAddress.Parse throws on text that is not a valid address. With neither
                // attribute set, the field stays null.
                _dhcpServerAddress = IPAddress.Parse(dhcpServerAddress);
            }
        }

        public bool Test()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties ipProps = nic.GetIPProperties();
                if (ipProps != null)
                {
                    foreach (IPAddress dhcpAddress in ipProps.DhcpServerAddresses)
                    {
                        // Found a match
                        if (dhcpAddress.Equals(_dhcpServerAddress))
                        {
                            // The first match on any interface ends the search.
                            return true;
                        }
                    }
                }
            }
            // Didn't find the server
            return  false;
        }

        #endregion
    }
}

/*
 * Passes when the machine's overall network availability equals the expected value read from
 * configuration.
 */
using System;
using System.Xml;
using System.Net.NetworkInformation;

namespace NAst.Common
{
  public class IsConnectedTester : INetworkTest
  {
    bool _expectedValue = false;

    public bool Test()
    {
      return NetworkInterface.GetIsNetworkAvailable() == _expectedValue;
    }

    public void Initialize(string configurationName, XmlElement config)
    {
      // Only "true", in any letter case, sets the expectation. A missing or different value leaves
      // it false, so the test then passes only while no network is available.
      string valueAsStr = config.GetAttribute("value");
      if (valueAsStr.Equals("true", StringComparison.InvariantCultureIgnoreCase))
      {
        _expectedValue = true;
      }
    }
  }
}

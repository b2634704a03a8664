using System.Xml;

namespace NAst.Common
{
    /// <summary>
    /// Interface implemented by test used to examine network alteration conditions
    /// such as dhcp server address, dns server, domain e.t.c
    /// </summary>
    public interface INetworkTest
    {
        /// <summary>
        /// config is the XML element that holds the test's settings.
        /// </summary>
        void Initialize(string configurationName, XmlElement config);

        /// <summary>
        /// Returns true when the network condition the test checks for is met.
        /// </summary>
        bool Test();
        
    }
}

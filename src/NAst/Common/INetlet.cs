using System.Xml;

namespace NAst.Common
{
    /// <summary>
    /// Netlet Interface
    /// implemented by plugins for the network alteration software
    /// </summary>
    public interface INetlet
    {
        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="config">Xml element that contains configuration information</param>
        void Initialize(string configurationName, XmlElement config);

        /// <summary>
        /// Connect (do the net alteration work, for example : change proxy, copy files e.t.c)
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnect (undo the net alteration)
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Saves object state to XmlElement
        /// </summary>
        /// <param name="elmToSaveTo"></param>
        void SaveState(XmlElement elmToSaveTo);

        /// <summary>
        /// Loads previous state from 'elementToLoadFrom'
        /// </summary>
        /// <param name="elmToLoadFrom"></param>
        void LoadState(XmlElement elmToLoadFrom);

    }
}

/*
 * Marks a class as a netlet under a name, as ChangeIEProxyNetlet does with "IEProxy", and can
 * carry an optional description. It can be applied only once per class.
 */
using System;

namespace NAst.Common
{
    /// <summary>
    /// Netlet attribute for classes that implement the INetlet interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetletAttribute : Attribute
    {
        private string _name;
        private string _description;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string Description 
        { 
            get 
            { 
                return _description; 
            }
            set
            {
                _description = value;
            }
        }

        /// <summary>
        /// The constructor requires the name. Description can only be given as a named argument or
        /// set afterwards.
        /// </summary>
        public NetletAttribute(string name)
        {
            _name = name;
        }


    }
}

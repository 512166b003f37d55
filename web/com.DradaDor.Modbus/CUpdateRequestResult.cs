using System;
using System.Linq;

namespace com.DradaDor.Modbus
{
    /// <summary>
    /// This object is returned back from a point cycle when it is complete. The object is set up so that the target
    /// can update ex variables and send responses pack in a Localhost Message.
    /// </summary>
    [Serializable]
    public class CUpdateRequestResult
    {
        public string pointValue;
        /// <summary>
        /// Every instance starts with 255 zeroed registers, so this is non-null until reassigned.
        /// </summary>
        public ushort[] pointValueRaw = new ushort[255];
        
        /// <summary>
        /// Leaves pointValue null until it is set.
        /// </summary>
        public CUpdateRequestResult()
        {
        }

    }
}

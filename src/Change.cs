/*
 * Describes one numbered change to an item path, serialized to clients as a data contract.
 */
using System.Runtime.Serialization;

namespace WcfServiceLibrary
{
	[DataContract]
    public class Change
    {
        [DataMember]
        public string[] Path;
        [DataMember]
        public long ChangeTime;   // modify time ticks            
        /// <summary>
        /// Not serialized; used locally for age-based trimming.
        /// </summary>
        public long InsertTime;   // insert time ticks
        [DataMember]
        public long Number;  // change ID
        [DataMember]
        public ChangeType ChangeType;
        [DataMember]
        public ItemType ItemType;
    }
}

/*
 * Data contracts sent to clients: an error with code, message and extra info, and a request to
 * open a URL with a size and browser choice.
 */
using System.Runtime.Serialization;

namespace WcfServiceLibrary
{
    [DataContract]
    public class Error
    {
        [DataMember]
        public ErrorCode Code;
        [DataMember]
        public string Message;
        [DataMember]
        public string Info;
    }

    [DataContract]
    public class OpenUrl
    {
        [DataMember]
        public string Url;
        [DataMember]
        public int Width;
        [DataMember]
        public int Height;
        [DataMember]
        public bool DefaultBrowser;
        [DataMember]
        public string Text;
    }
}

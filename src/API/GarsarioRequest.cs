using System;

namespace IxbeTor.API
{
    /// <summary>
    /// What one call to the service carries besides its encrypted fields; GarsarioNet posts to
    /// "http://" + hostname + path.
    /// </summary>
    public class GarsarioRequest
    {
        public string hostname;
        public int port;
        public string path;
        public string service;
        public string model;
        public string appid;
        public string duid;
        public string language;
        public string deviceid;
        public UInt64 requestId;
    }
}

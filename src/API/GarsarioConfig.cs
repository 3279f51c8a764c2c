namespace IxbeTor.API
{
    /// <summary>
    /// The service settings as the app ships them. hostname is the setting that points a run at
    /// another server, such as the stand-in on this machine ("localhost:8080").
    /// </summary>
    public class GarsarioConfig
    {
        public string hostname = "orbit.garsario.com";
        public int port = 80;

        public string getconfig = "/orbit/v1/getConfig";
        public string getuserdetails = "/orbit/v1/getUserDetails";
        public string dorecognition = "/orbit/v1/doRecognition";
        public string requestresult = "/orbit/v1/requestResults";

        public string configservice = "cn=WP7,cn=IxbeTor,cn=services";
        public string model = "WindowsPhone7";
        public string appid = "IxbeTor_WP7_1.6";
        public string duid = "";
        public string anid = "";
        public string language = "en-US";
        public string timeout = "30";

        public char[] key = new char[] { 'x', '7', 'Q', 'r', '2', 'k', 'P', 'm' };
        public string token = "Tk9x2mW4qZ7pL1vB";
    }
}

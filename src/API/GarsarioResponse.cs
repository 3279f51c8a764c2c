namespace IxbeTor.API
{
    /// <summary>
    /// The service's answer beyond the event arguments: errorCode stays 0 unless the answer was an
    /// error element.
    /// </summary>
    public class GarsarioResponse
    {
        public int errorCode;
    }
}

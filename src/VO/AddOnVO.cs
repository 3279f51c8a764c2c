namespace IxbeTor.VO
{
    /// <summary>
    /// One extra link the service sends with a tag, opened from the tag's detail page.
    /// </summary>
    public class AddOnVO
    {
        public enum AddOnType
        {
            UrlType,
            GarsarioUrlType,
            LaunchType
        }

        public string Caption { get; set; }
        public string Url { get; set; }
        public AddOnType Type { get; set; }
        public int TypeId { get; set; }
        public int CreditTypeId { get; set; }
    }
}

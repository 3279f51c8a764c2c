// Stand-in for the Windows Phone platform: the launchers the app starts. Show() writes the task's
// name and fields to standard output instead of leaving the app.
namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications = 1,
        Music = 2
    }

    public class WebBrowserTask
    {
        public string URL { get; set; }

        public void Show()
        {
            System.Console.WriteLine("WebBrowserTask URL=" + URL);
        }
    }

    public class MarketplaceSearchTask
    {
        public string SearchTerms { get; set; }
        public MarketplaceContentType ContentType { get; set; }

        public void Show()
        {
            System.Console.WriteLine("MarketplaceSearchTask SearchTerms=" + SearchTerms + " ContentType=" + ContentType);
        }
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }
        public MarketplaceContentType ContentType { get; set; }

        public void Show()
        {
            System.Console.WriteLine("MarketplaceDetailTask ContentIdentifier=" + ContentIdentifier + " ContentType=" + ContentType);
        }
    }

    /// <summary>
    /// Unlike the platform's EmailComposeTask, this one has no Cc or Bcc properties.
    /// </summary>
    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            System.Console.WriteLine("EmailComposeTask To=" + To + " Subject=" + Subject + " Body=" + Body);
        }
    }
}

using System.Collections.ObjectModel;

namespace IxbeTor.VO
{
    /// <summary>
    /// A song the service matched, as kept in AppState and written by XmlSerializer.
    /// </summary>
    public class TagVO
    {
        public TagVO()
        {
            AddOns = new ObservableCollection<AddOnVO>();
        }

        public int Id { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Genre { get; set; }
        public string ImageUri { get; set; }
        public string Product { get; set; }
        public string PurchaseUrl { get; set; }
        public string SearchTerms { get; set; }
        public string ContentType { get; set; }
        public ObservableCollection<AddOnVO> AddOns { get; set; }
    }
}

/*
 * Holds the app's shared state as one singleton that raises change notifications for binding and
 * persists itself as XML in isolated storage. Save serializes the instance through XmlSerializer,
 * which calls WriteXml, and writes the text to a file. Load reads the file back, and ReadXml fills
 * AppState.Instance rather than the object the serializer creates. Persisted settings are written
 * as attributes on the root element, while tags and credits go in child elements. Network
 * availability, the Garsario config, HasEnteredTag and the tagging and pinning flags live only in
 * memory. The current tag and add-on are saved as the tag's id and the add-on's caption and looked
 * up again on load.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using System.Linq;
using System.Xml.Linq;

using IxbeTor.VO;
using IxbeTor.API;

namespace IxbeTor.Model {

	/// <summary>
	/// This class implements the observable pattern that can be xml serialized and deserialized.
	/// It implements INotifyPropertyChanged so it can be bound against and update the UI.
	/// </summary>
	[XmlRoot("AppState")]
	public class AppState : BindableBase, IXmlSerializable {

        /// <summary>
        /// Created lazily on first read of Instance. The public constructor is there because
        /// XmlSerializer needs one; the instance it builds in Load is discarded.
        /// </summary>
        private static AppState _Instance;
        public static AppState Instance {
            get {
                if (_Instance == null) {
                    _Instance = new AppState();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Name of the saved file in the app's isolated store; Save first writes a sibling file
        /// with ".new" appended.
        /// </summary>
        private string _LocalFileName = "AppState.xml";

        // -------------------------------------------------
        // 1. Variable
        // -------------------------------------------------
        
        // private
        private DateTime _LastConfigDateTime;
        private string _ServiceId;
        private string _DeviceId;
        private string _Language;
        /// <summary>
        /// Default sample length, used until a config reply or a saved file sets another value.
        /// </summary>
        private int _SampleSeconds = 8;
        /// <summary>
        /// Non-null default, so WriteXml writes this attribute unless it has been set to null.
        /// </summary>
        private string _ZunePass = "http://www.zune.net";
        private ObservableCollection<TagVO> _Tags = new ObservableCollection<TagVO>();

        // runtime
        private bool _IsNetworkAvailable;
        private TagVO _CurrentTag;
        private AddOnVO _CurrentAddOn;
        private bool _IsEulaAgreed;
        private bool _HasSetUpApp;
        private GarsarioConfig _GarsarioConfig;
        private bool _HasEnteredTag;

        // added for WP 1.6
        private TagSortType _TagSort;
        private string _UpgradeAppId;
        private ObservableCollection<int> _Credits = new ObservableCollection<int>();
        private bool _CurrentTaggingIsOnStartup;
        private bool _CanPinTagNowToStart;

        // -------------------------------------------------
        // 2. PropertyName
        // -------------------------------------------------

        public const string LastConfigDateTimePropertyName = "LastConfigDateTime";
        public const string ServiceIdPropertyName = "ServiceId";
        public const string DeviceIdPropertyName = "DeviceId";
        public const string LanguagePropertyName = "Language";
        public const string SampleSecondsPropertyName = "SampleSeconds";
        public const string ZunePassPropertyName = "ZunePass";

        public const string TagsPropertyName = "Tags";
        /// <summary>
        /// Serves both as the notification name for CurrentTag and as the XML attribute that stores
        /// the tag's id; CurrentAddOnId likewise stores the add-on's caption, not an id.
        /// </summary>
        public const string CurrentTagIdPropertyName = "CurrentTagId";
        public const string CurrentAddOnIdPropertyName = "CurrentAddOnId";
        public const string IsEulaAgreedPropertyName = "IsEulaAgreed";
        public const string HasSetUpAppPropertyName = "HasSetUpApp";

        // added for WP 1.6
        private string TagSortPropertyName = "TagSort";
        private string UpgradeAppIdPropertyName = "UpgradeAppId";
        public const string CreditPropertyName = "Credit";
        public const string CreditsPropertyName = "Credits";

        // -------------------------------------------------
        // 3. Get / Set
        // -------------------------------------------------

        public DateTime LastConfigDateTime {
            get { return _LastConfigDateTime; }
            set {
                _LastConfigDateTime = value;
                NotifyPropertyChanged(LastConfigDateTimePropertyName);
            }
        }

        public string ServiceId {
            get { return _ServiceId; }
            set {
                _ServiceId = value;
                NotifyPropertyChanged(ServiceIdPropertyName);
            }
        }

        public string DeviceId {
            get { return _DeviceId; }
            set {
                _DeviceId = value;
                NotifyPropertyChanged(DeviceIdPropertyName);
            }
        }

        public string Language {
            get { return _Language; }
            set {
                _Language = value;
                NotifyPropertyChanged(LanguagePropertyName);
            }
        }

        public int SampleSeconds {
            get { return _SampleSeconds; }
            set {
                _SampleSeconds = value;
                NotifyPropertyChanged(SampleSecondsPropertyName);
            }
        }

        public string ZunePass {
            get { return _ZunePass; }
            set {
                _ZunePass = value;
                NotifyPropertyChanged(ZunePassPropertyName);
            }
        }

        /// <summary>
        /// Runtime only and never written by WriteXml; BuyTagCommand checks it before launching a
        /// search or browser task.
        /// </summary>
        public bool IsNetworkAvailable {
            get { return this._IsNetworkAvailable; }
            set { 
                this._IsNetworkAvailable = value;
                this.NotifyPropertyChanged("IsNetworkAvailable");
            }
        }

		public ObservableCollection<TagVO> Tags {
			get { return _Tags; }
			set {
				_Tags = value;
				NotifyPropertyChanged(TagsPropertyName);
			}
		}

        /// <summary>
        /// A new collection at each read, as MainPage binds it: the newest tags first (at most
        /// nine), then one tag with Id -1 that opens the whole list.
        /// </summary>
        public ObservableCollection<TagVO> RecentTags {
            get {
                ObservableCollection<TagVO> recentTags = new ObservableCollection<TagVO>();
                // Reverse then Take(9): with 12 tags, the last nine in the list come out, last one
                // first.
                foreach (TagVO tagVO in this.Tags.Reverse().Take(9)) {
                    recentTags.Add(tagVO);
                }
                TagVO allTags = new TagVO();
                allTags.Id = -1;
                allTags.Title = "all tags";
                recentTags.Add(allTags);
                return recentTags;
            }
        }

        /// <summary>
        /// Linear search that returns the first tag with that id, or null when none matches.
        /// </summary>
        public TagVO GetTagById(int id) {
            foreach (TagVO tagVO in this.Tags) {
                if (tagVO.Id == id) {
                    return tagVO;
                }
            } return null;
        }

        public TagVO CurrentTag {
            get { return this._CurrentTag; }
            set { 
                // Raises a change only when a different object is assigned; reassigning the same
                // tag raises nothing.
                if (this._CurrentTag != value) {
                    this._CurrentTag = value;
	                NotifyPropertyChanged(CurrentTagIdPropertyName);
                } 
            }
        }

		public AddOnVO CurrentAddOn {
            get { return this._CurrentAddOn; }
            set {
                if (this._CurrentAddOn != value) {
                    this._CurrentAddOn = value;
					NotifyPropertyChanged(CurrentAddOnIdPropertyName);
                }
            }
		}

        public bool IsEulaAgreed {
            get { return this._IsEulaAgreed; }
            set {
                this._IsEulaAgreed = value;
                this.NotifyPropertyChanged(IsEulaAgreedPropertyName);
            }
        }

        public bool HasSetUpApp {
            get { return _HasSetUpApp; }
            set { 
                _HasSetUpApp = value;
                NotifyPropertyChanged(HasSetUpAppPropertyName);
            }
        }

        public GarsarioConfig GarsarioConfig {
            get { return _GarsarioConfig; }
            // Raises no change notification and is not written by WriteXml, so it has to be set in
            // memory before ConfigHelper reads it.
            set { _GarsarioConfig = value; }
        }

        public bool HasEnteredTag {
            get { return _HasEnteredTag; }
            set { 
                _HasEnteredTag = value;
                NotifyPropertyChanged("HasEnteredTag");
            }
        }

        // added for WP 1.6

        public TagSortType TagSort {
            get { return _TagSort; }
            set {
                _TagSort = value;
                NotifyPropertyChanged(TagSortPropertyName);
            }
        }

        public string UpgradeAppId {
            get { return _UpgradeAppId; }
            set {
                _UpgradeAppId = value;
                NotifyPropertyChanged(UpgradeAppIdPropertyName);
            }
        }

		/// <summary>
		/// ReadXml replaces this collection with a new one, and bindings learn of it through the
		/// Credits notification.
		/// </summary>
		public ObservableCollection<int> Credits {
			get { return _Credits; }
			set {
				_Credits = value;
				NotifyPropertyChanged(CreditsPropertyName);
			}
		}

		public bool HasCredit(int creditType) {
			// True when the credit type is present in Credits.
			return _Credits.Contains(creditType);
		}

		public bool CurrentTaggingIsOnStartup {
			get { return _CurrentTaggingIsOnStartup; }
			set { 
                _CurrentTaggingIsOnStartup = value;
				NotifyPropertyChanged("CurrentTaggingIsOnStartup");
			}
		}
		
		public bool CanPinTagNowToStart {
			get { return _CanPinTagNowToStart; }
			set { 
                _CanPinTagNowToStart = value;
				NotifyPropertyChanged("CanPinTagNowToStart");
			}
		}

		// -------------------------------------------------
		// 4. Xml Serializable
		// -------------------------------------------------

		public AppState() {
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Writes into the singleton rather than this, so the object XmlSerializer builds stays
		/// empty and Load ignores it.
		/// </summary>
		public void ReadXml(XmlReader reader) {
			AppState appState = AppState.Instance;

			// Loads the whole document at once and then picks values by name, so the order of
			// attributes and elements in the file doesn't matter.
			XElement root = XDocument.Load(reader).Root;

			// read list of Tags
			if (root.Element(TagsPropertyName) != null) {
				foreach (XElement tagVOElement in root.Element(TagsPropertyName).Elements("TagVO")) {
					// Each TagVO element is turned back into text and run through its own
					// XmlSerializer; the tags are appended to the singleton's existing Tags.
					TagVO tagVO = new XmlSerializer(typeof(TagVO)).Deserialize(new StringReader(tagVOElement.ToString())) as TagVO;
					appState.Tags.Add(tagVO);
				}
			}

			// The add-on is restored only when a current tag was saved, matching WriteXml, which
			// writes the add-on only inside its current-tag check.
			if (root.Attribute(CurrentTagIdPropertyName) != null) {
                int currentTagId = Convert.ToInt32(root.Attribute(CurrentTagIdPropertyName).Value);
                // First throws InvalidOperationException when no tag has the saved id. Through
                // XmlSerializer that reaches Load's catch, leaving only the values read before
                // this point.
                appState.CurrentTag = (from tag in appState.Tags where tag.Id == currentTagId select tag).First<TagVO>();

				if (root.Attribute(CurrentAddOnIdPropertyName) != null) {
                    string currentAddOnName = root.Attribute(CurrentAddOnIdPropertyName).Value;
                    // Matched by caption among the current tag's add-ons; when nothing matches,
                    // CurrentAddOn is set to null.
                    appState.CurrentAddOn = (from addOn in appState.CurrentTag.AddOns where addOn.Caption == currentAddOnName select addOn).FirstOrDefault<AddOnVO>();
                }
            }

            if (root.Attribute(LastConfigDateTimePropertyName) != null) {
                // Pairs with the round-trip "o" format that WriteXml uses.
                appState.LastConfigDateTime = DateTime.Parse(root.Attribute(LastConfigDateTimePropertyName).Value);
            }

            if (root.Attribute(ServiceIdPropertyName) != null) {
                appState.ServiceId = root.Attribute(ServiceIdPropertyName).Value;
            }

            if (root.Attribute(DeviceIdPropertyName) != null) {
                appState.DeviceId = root.Attribute(DeviceIdPropertyName).Value;
            }

            if (root.Attribute(LanguagePropertyName) != null) {
                appState.Language = root.Attribute(LanguagePropertyName).Value;
            }

            if (root.Attribute(SampleSecondsPropertyName) != null) {
                appState.SampleSeconds = Convert.ToInt32(root.Attribute(SampleSecondsPropertyName).Value);
            }

            if (root.Attribute(ZunePassPropertyName) != null) {
                appState.ZunePass = root.Attribute(ZunePassPropertyName).Value;
            }

            if (root.Attribute(IsEulaAgreedPropertyName) != null) {
                appState.IsEulaAgreed = Boolean.Parse(root.Attribute(IsEulaAgreedPropertyName).Value);
            }

            if (root.Attribute(HasSetUpAppPropertyName) != null) {
                appState.HasSetUpApp = Boolean.Parse(root.Attribute(HasSetUpAppPropertyName).Value);
            }

            // added for WP 1.6
            if (root.Attribute(TagSortPropertyName) != null) {
                // Case-insensitive parse of the enum name, so "artist" and "Artist" both give
                // TagSortType.Artist.
                appState.TagSort = (TagSortType)Enum.Parse(typeof(TagSortType), root.Attribute(TagSortPropertyName).Value, true);
            }

            if (root.Attribute(UpgradeAppIdPropertyName) != null) {
                appState.UpgradeAppId = root.Attribute(UpgradeAppIdPropertyName).Value;
            }

            if (root.Element(CreditsPropertyName) != null) {
                // Replaced only when the element exists; entries that don't parse as int are
                // skipped.
                appState.Credits = new ObservableCollection<int>();
                foreach (XElement creditElement in root.Element(CreditsPropertyName).Elements(CreditPropertyName)) {
                    int credit = -1;
                    if (int.TryParse(creditElement.Value, out credit)) {
                        appState.Credits.Add(credit);
                    }
                }
			}
		}

		public void WriteXml(XmlWriter writer) {
			// Tags and credits are taken from the singleton, and the attributes from this.
			AppState appState = AppState.Instance;

            // Attributes come first because XmlWriter accepts attributes on the root only before
            // any child element is started.
            if (this.CurrentTag != null) {
                writer.WriteAttributeString(CurrentTagIdPropertyName, this.CurrentTag.Id.ToString());
                if (this.CurrentAddOn != null) {
                    writer.WriteAttributeString(CurrentAddOnIdPropertyName, this.CurrentAddOn.Caption);
		        }
			}

            // "o" keeps the full date, time and kind, so DateTime.Parse in ReadXml restores it;
            // the attribute is written even when the value is MinValue.
            writer.WriteAttributeString(LastConfigDateTimePropertyName, LastConfigDateTime.ToString("o"));

            if (ServiceId != null) {
                writer.WriteAttributeString(ServiceIdPropertyName, ServiceId);
		    }

            if (DeviceId != null) {
                writer.WriteAttributeString(DeviceIdPropertyName, DeviceId);
		    }

            if (Language != null) {
                writer.WriteAttributeString(LanguagePropertyName, Language);
		    }

            // A value of -1 is left out of the file, so loading keeps whatever value is already in
            // memory.
            if (SampleSeconds != -1) {
                writer.WriteAttributeString(SampleSecondsPropertyName, SampleSeconds.ToString());
		    }

            if (ZunePass != null) {
                writer.WriteAttributeString(ZunePassPropertyName, ZunePass);
		    }

            // Boolean.ToString gives "True" or "False", which Boolean.Parse in ReadXml accepts.
            writer.WriteAttributeString(IsEulaAgreedPropertyName, IsEulaAgreed.ToString());
            writer.WriteAttributeString(HasSetUpAppPropertyName, HasSetUpApp.ToString());

            // added for WP 1.6
            writer.WriteAttributeString(TagSortPropertyName, this.TagSort.ToString());

            if (UpgradeAppId != null) {
                writer.WriteAttributeString(UpgradeAppIdPropertyName, UpgradeAppId);
		    }

			writer.WriteStartElement(TagsPropertyName);
			foreach (TagVO tagVO in appState.Tags) {
				new XmlSerializer(typeof(TagVO)).Serialize(writer, tagVO);
			}
			writer.WriteEndElement();

            // The Credits element is always written, even when empty, so loading an empty list
            // still replaces any credits in memory.
            writer.WriteStartElement(CreditsPropertyName);
			foreach (int credit in appState.Credits) {
				writer.WriteStartElement(CreditPropertyName);
				writer.WriteValue(credit);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

        /// <summary>
        /// A missing file leaves every value as it is in memory. A storage error or an exception
        /// during deserialization ends loading silently and keeps whatever ReadXml had already set.
        /// </summary>
        public void Load() {
            try {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication()) {
                    if (!store.FileExists(_LocalFileName)) {
                        return;
                    }

                    XmlSerializer serializer = new XmlSerializer(typeof(AppState));
                    using (IsolatedStorageFileStream isoStream = store.OpenFile(_LocalFileName, FileMode.Open)) {
                        try {
                            string xmlString = new StreamReader(isoStream).ReadToEnd();
                            StringReader stringReader = new StringReader(xmlString);
                            serializer.Deserialize(stringReader);
                        } catch (InvalidOperationException) {
                        }
                    }
                }
            } catch (IsolatedStorageException) {
            }
		}

		/// <summary>
		/// Saves app state into xml and stores it in isolated storage.
		/// </summary>
		public void Save(Boolean isExiting) {
            // When isExiting is true, the quota increase and the error message box are both
            // skipped; isolated storage errors are swallowed in either case.
            try {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication()) {

                    XmlSerializer serializer = new XmlSerializer(typeof(AppState));
                    StringBuilder stringBuilder = new StringBuilder();
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    // The whole document is built in memory first, so its size is known before
                    // anything is written.
                    XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, settings);
                    serializer.Serialize(xmlWriter, this);

                    // Size is counted in UTF-16 bytes, two per char, so 3,000 chars count as 6,000
                    // bytes.
                    long dataSize = Encoding.Unicode.GetBytes(stringBuilder.ToString()).Count();

                    if ((store.Quota < dataSize) && !isExiting) {
                        // Asks for the needed size plus 1,048,576 bytes (1 MB) of headroom; if the
                        // request is refused, Save returns without writing anything.
                        if (!store.IncreaseQuotaTo(dataSize + 1048576)) {
                            return;
                        }
                    }

                    // The new state is written beside the old file, which is replaced only once the
                    // write has succeeded; a failed write leaves the old saved state.
                    using (IsolatedStorageFileStream iStream = store.CreateFile(_LocalFileName + ".new")) {
                        using (StreamWriter sw = new StreamWriter(iStream)) {
                            sw.Write(stringBuilder.ToString());
                        }
                    }

                    // The old file is removed first so the move has a free target name.
                    if (store.FileExists(_LocalFileName)) {
                        store.DeleteFile(_LocalFileName);
                    }
                    store.MoveFile(_LocalFileName + ".new", _LocalFileName);
                }
            } catch (System.IO.IsolatedStorage.IsolatedStorageException) {
            } catch (IOException ioe) {
				// On exit no dialog is shown and the failure is dropped.
				if (!isExiting) {
					MessageBox.Show(ioe.Message);
				}
            }
        }

        /// <summary>
        /// Sort orders for the tag list, stored by name in the TagSort attribute.
        /// </summary>
        public enum TagSortType {
            Date,
            Artist,
            Title
        }

    }

}

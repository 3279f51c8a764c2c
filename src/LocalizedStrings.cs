using IxbeTor.Resources.Languages; 

namespace IxbeTor { 
	/// <summary> 
	/// Provides access to string resources. 
	/// </summary> 
	public class LocalizedStrings 
	{ 
		/// <summary>
		/// Static, so every LocalizedStrings instance created from XAML shares one resource object.
		/// </summary>
		private static Resource1 resource1 = new Resource1(); 

		public Resource1 Resource1 { get { return resource1; } }

        public LocalizedStrings() {}
    } 
} 

// Stand-in for the Windows Phone platform: the application object with its resources, and message
// boxes, which write their caption and text to standard output and answer OK.
using System.Collections.Generic;

namespace System.Windows
{
    public class Application
    {
        private static readonly Application current = new Application();
        private readonly ResourceDictionary resources = new ResourceDictionary();

        public static Application Current
        {
            get { return current; }
        }

        public ResourceDictionary Resources
        {
            get { return resources; }
        }
    }

    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> items = new Dictionary<object, object>();

        /// <summary>
        /// Throws on a key already present, as the phone does.
        /// </summary>
        public void Add(object key, object value)
        {
            items.Add(key, value);
        }

        public object this[object key]
        {
            get { return items[key]; }
        }
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("MessageBox [" + caption + "] " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}

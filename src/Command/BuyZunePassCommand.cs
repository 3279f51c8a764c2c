using Microsoft.Phone.Tasks;
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class BuyZunePassCommand
    {
        /// <summary>
        /// Opens the Zune Pass address that the service config sent.
        /// </summary>
        public static void Execute()
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            webBrowserTask.URL = AppState.Instance.ZunePass;
            webBrowserTask.Show();
        }
    }
}

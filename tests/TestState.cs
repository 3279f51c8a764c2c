using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows;
using IxbeTor.API;
using IxbeTor.Model;
using IxbeTor.VO;

namespace IxbeTor.Tests
{
    /// <summary>
    /// Puts the app's singletons back to a first start: no saved file, an empty AppState.
    /// </summary>
    internal static class TestState
    {
        public static void Reset()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists("AppState.xml"))
                {
                    store.DeleteFile("AppState.xml");
                }
            }
            ClearMemory();
        }

        /// <summary>
        /// Empties the state in memory only, as a new start of the app finds it.
        /// </summary>
        public static void ClearMemory()
        {
            AppState state = AppState.Instance;
            state.Tags.Clear();
            state.Credits = new ObservableCollection<int>();
            state.CurrentTag = null;
            state.CurrentAddOn = null;
            state.ServiceId = null;
            state.DeviceId = null;
            state.Language = null;
            state.UpgradeAppId = null;
            state.LastConfigDateTime = DateTime.MinValue;
            state.SampleSeconds = 8;
            state.IsEulaAgreed = false;
            state.HasSetUpApp = false;
            state.TagSort = AppState.TagSortType.Date;
            state.IsNetworkAvailable = true;
            state.GarsarioConfig = new GarsarioConfig();
            GarsarioNet.CreateNewEncryptKey(1);
        }

        public static TagVO Tag(int id, string title, string artist)
        {
            TagVO tag = new TagVO();
            tag.Id = id;
            tag.Title = title;
            tag.Artist = artist;
            return tag;
        }

        /// <summary>
        /// What the phone stand-in's launchers and message boxes write while action runs.
        /// </summary>
        public static string Output(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs action on the phone's UI thread, as the pages do, and waits for it.
        /// </summary>
        public static void OnUiThread(Action action)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            Deployment.Current.Dispatcher.BeginInvoke(delegate { action(); done.Set(); });
            done.WaitOne(10000);
        }
    }
}

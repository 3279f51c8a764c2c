/*
 * Loads the shared application state, then publishes it as the application resource
 * "AppStateInstance".
 */
using System.Windows;

namespace IxbeTor.Command
{
    public static class LoadDataCommand
    {
        public static void Execute()
        {
            Model.AppState.Instance.Load();
            
            Application.Current.Resources.Add("AppStateInstance", Model.AppState.Instance);
        }
    }
}

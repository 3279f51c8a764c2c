using System.Windows;

namespace IxbeTor.Command
{
    public static class LoadDataCommand
    {
        public static void Execute()
        {
            Model.AppState.Instance.Load();
            
            Application app = Application.Current;
            // Resources.Add throws on a duplicate key, so this must run once only.
            app.Resources.Add("AppStateInstance", Model.AppState.Instance);
        }
    }
}

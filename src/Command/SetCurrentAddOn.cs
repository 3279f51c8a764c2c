/*
 * Stores the given add-on as AppState's current add-on, then saves state as not exiting.
 */
using System.Windows;

using IxbeTor.Model;
using IxbeTor.VO;

namespace IxbeTor.Command {
    internal static class SetCurrentAddOn {

        public static void Execute(AddOnVO addon) {
            AppState.Instance.CurrentAddOn = addon;
            AppState.Instance.Save(false);
        }
    }
}

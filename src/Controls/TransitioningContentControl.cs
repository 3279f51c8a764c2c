using System.Windows;
using System.Windows.Controls;

namespace IxbeTor.Controls
{
    /// <summary>
    /// Hosts the root frame's pages (App.xaml's frame template creates it) and plays the visual
    /// state named by Transition each time the page changes.
    /// </summary>
    public class TransitioningContentControl : ContentControl
    {
        public static TransitioningContentControl Instance { get; private set; }

        private string _Transition = "DefaultTransition";

        /// <summary>
        /// The visual state played on the next page change; pages set it before navigating.
        /// </summary>
        public string Transition
        {
            get { return _Transition; }
            set { _Transition = value; }
        }

        public TransitioningContentControl()
        {
            Instance = this;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            // Going to Normal first lets the same transition play again.
            VisualStateManager.GoToState(this, "Normal", false);
            VisualStateManager.GoToState(this, Transition, true);
        }
    }
}

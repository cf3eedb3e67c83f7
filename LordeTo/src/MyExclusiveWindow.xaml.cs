/*
 * Lists GlobalData's exclusive nodes in an animated window. The list is rebound whenever
 * GlobalData reports that ExclusiveNodes was replaced. An open storyboard plays on load. Each
 * close route shown starts a close storyboard, and its Completed handler performs the real
 * base.Close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace LordeTo
{
    public partial class MyExclusiveWindow : Window
    {
        /// <summary>
        /// Looked up once, and its Completed handler is attached once here, so starting it again
        /// does not add handlers.
        /// </summary>
        private Storyboard _closeStoryboard;

        public MyExclusiveWindow()
        {
            InitializeComponent();

            UIScaleManager.Instance.RegisterWindow(this);

            ExclusiveListView.ItemsSource = GlobalData.Instance.ExclusiveNodes;

            // The handler is removed when the window closes, so GlobalData does not keep it alive.
            System.ComponentModel.PropertyChangedEventHandler exclusiveNodesChanged = (s, e) =>
            {
                // Only a replacement of the whole ExclusiveNodes property needs a rebind.
                if (e.PropertyName == nameof(GlobalData.ExclusiveNodes))
                {
                    ExclusiveListView.ItemsSource = GlobalData.Instance.ExclusiveNodes;
                }
            };
            GlobalData.Instance.PropertyChanged += exclusiveNodesChanged;
            Closed += (s, e) => GlobalData.Instance.PropertyChanged -= exclusiveNodesChanged;

            this.Loaded += (s, e) =>
            {
                var openStoryboard = (Storyboard)this.FindResource("WindowOpenAnimation");
                openStoryboard?.Begin(this);
            };

            _closeStoryboard = (Storyboard)this.FindResource("WindowCloseAnimation");
            if (_closeStoryboard != null)
            {
                // base.Close bypasses the hiding Close below, so finishing the animation really
                // closes the window instead of restarting the animation.
                _closeStoryboard.Completed += (s, e) => base.Close();
            }
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_closeStoryboard != null)
            {
                _closeStoryboard.Begin(this);
            }
            else
            {
                base.Close();
            }
        }

        private void BuyExclusiveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Hides Window.Close, so only calls through a MyExclusiveWindow reference get the
        /// animation. Without the storyboard the window closes at once.
        /// </summary>
        public new void Close()
        {
            if (_closeStoryboard != null)
            {
                _closeStoryboard.Begin(this);
            }
            else
            {
                base.Close();
            }
        }
    }
}

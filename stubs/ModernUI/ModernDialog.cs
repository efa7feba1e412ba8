// Stand-in for FirstFloor.ModernUI's ModernDialog (ModernUI.WPF is not served here): a Window
// that shows its content with its CloseButton under it.
using System.Windows;
using System.Windows.Controls;

namespace FirstFloor.ModernUI.Windows.Controls
{
    public class ModernDialog : Window
    {
        readonly DockPanel layout = new DockPanel();

        public ModernDialog()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            CloseButton = new Button { Content = "关闭", MinWidth = 80, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            CloseButton.Click += (sender, e) => Close();
            DockPanel.SetDock(CloseButton, Dock.Bottom);
            layout.Margin = new Thickness(10);
            layout.Children.Add(CloseButton);
        }

        public Button CloseButton { get; private set; }

        /// <summary>
        /// Moves the content the XAML sets into the layout above CloseButton.
        /// </summary>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent != layout)
            {
                Content = layout;
                layout.Children.Add((UIElement)newContent);
            }
        }

        public static MessageBoxResult ShowMessage(string text, string title, MessageBoxButton button)
        {
            return MessageBox.Show(text, title, button);
        }
    }
}

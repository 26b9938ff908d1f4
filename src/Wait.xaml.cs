/*
 * Code-behind for a window that shows a message in its header text block and closes from its close
 * button.
 */
using System.Windows.Input;

namespace Resto.Front.Api.MivaNia
{
    using System.Windows;
    /// <summary>
    /// Логика взаимодействия для WaitWindow.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));
        private readonly CommandBinding exitCommandBinding = new CommandBinding(ExitCommand, (s, e) => { });
        public WaitWindow(string message)
        {
            InitializeComponent();
            txtHeader.Text = message;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Invoke runs the close on the application's dispatcher thread and waits for it to
            // finish.
            Application.Current.Dispatcher.Invoke(() => { this.Close(); });
        }
    }
}

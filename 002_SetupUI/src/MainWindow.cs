/*
 * Ties the setup window to the installer model: showing it closes the engine's splash screen,
 * closing it shuts the model down, dragging with the left button moves it, and each view model's
 * close request closes it.
 */
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace SetupUI
{
                        /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            Loaded += (_, __) => Bootstrapper.Model.Engine.CloseSplashScreen();
            // Shutdown stops the dispatcher that the whole setup UI runs its message loop on.
            Closed += (_, __) => Bootstrapper.Model.Shutdown();
            MouseLeftButtonDown += (_, __) => DragMove();
            DataContextChanged += HandleDataContextChanged;
            InitializeComponent();
        }

        protected MainWindowViewModel ViewModel
        {
            get { return DataContext as MainWindowViewModel; }
        }

        void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ViewModel.CloseRequested += (_, __) => Close();
        }
    }
}

using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(SetupUI.Bootstrapper))]

namespace SetupUI
{
    /// <summary>
    /// The class Burn loads. Run owns the UI thread: it builds the model and the window on it,
    /// runs the dispatcher until Model.Shutdown ends it, then hands the result to the engine.
    /// </summary>
    public class Bootstrapper : BootstrapperApplication
    {
        public static Model Model { get; private set; }

        protected override void Run()
        {
            Model = new Model(this);
            var viewModel = new MainWindowViewModel(Model);
            var window = new MainWindow { DataContext = viewModel };
            viewModel.WindowHandle = new WindowInteropHelper(window).EnsureHandle();

            Model.Initialize();
            if (Command.Display == Display.Full)
            {
                window.Show();
            }

            Dispatcher.Run();
            Engine.Quit(Model.Result);
        }
    }
}

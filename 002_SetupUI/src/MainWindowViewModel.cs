using System;
using System.Windows;
using System.Windows.Input;
using SetupUI.Framework;

namespace SetupUI
{
    /// <summary>
    /// The window's DataContext: the model to bind, the commands of the buttons, and the answer to
    /// the model's questions.
    /// </summary>
    public class MainWindowViewModel
    {
        public MainWindowViewModel(Model model)
        {
            Model = model;
            InstallCommand = new DelegateCommand(() => Model.DoInstall(WindowHandle));
            UninstallCommand = new DelegateCommand(() => Model.DoUninstall(WindowHandle));
            RepairCommand = new DelegateCommand(() => Model.DoRepair(WindowHandle));
            CancelCommand = new DelegateCommand(Model.CancelCurrentAction);
            CloseCommand = new DelegateCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));
            Model.UserInteractionRequired += (_, args) => args.Result = MessageBox.Show(args.Message, "Setup", args.Buttons);
        }

        public event EventHandler CloseRequested;

        public Model Model { get; }

        /// <summary>
        /// The window that the engine's own dialogs are parented to.
        /// </summary>
        public IntPtr WindowHandle { get; set; }

        public ICommand InstallCommand { get; }

        public ICommand UninstallCommand { get; }

        public ICommand RepairCommand { get; }

        public ICommand CancelCommand { get; }

        public ICommand CloseCommand { get; }
    }
}

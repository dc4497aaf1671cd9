/*
 * Connects the update dialog content to its window. The constructor gives the device name and
 * updater to a ClientUpdateDialogModel DataContext. The Loaded handler starts a 100 ms timer,
 * gives the model the window and the updater's driver path, and places the window over its owner.
 * Closing stops the timer and detaches the Tick, Loaded and Closing handlers added here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;

namespace ClientUpdateTool.Dialog
{
    /// <summary>
    /// Interaction logic for ClientUpdateDialog.xaml
    /// </summary>
    public partial class ClientUpdateDialog : UserControl
    {
        private DispatcherTimer Timer { get; }

        internal ClientUpdateDialog(string deviceName, Updater updater)
        {
            InitializeComponent();

            // Initialize with passed in parameters
            if (DataContext is ClientUpdateDialogModel currentContext)
            {
                currentContext.DeviceName = deviceName;
                currentContext.Updater = updater;
            }

            Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Timer.Tick += OnTimerTick;
            Timer.Start();

            // GetWindow returns null until the control sits in a window, so this setup waits for
            // Loaded.
            var window = Window.GetWindow(this);
            if (DataContext is ClientUpdateDialogModel context && window != null)
            {
                window.Closing += OnClosing;
                context.DialogWindow = window;
                context.InstallationSourcePath = context.Updater.VtpDriversPath;

                var owner = window.Owner;
                if (owner != null)
                {
                    // Example: owner at Left 100 and 1000 wide, window 544 wide gives Left 100 +
                    // 228 = 328; vertically the window sits a quarter of the spare height down.
                    window.Left = owner.Left + (owner.Width - window.ActualWidth) / 2;
                    window.Top = owner.Top + (owner.Height - window.ActualHeight) / 4;
                }
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            Timer.Stop();
            Timer.Tick -= OnTimerTick;
            Loaded -= OnLoaded;
            if (sender is Window window)
                window.Closing -= OnClosing;
        }

        private void OnTimerTick(object sender, EventArgs args)
        {
        }
    }
}

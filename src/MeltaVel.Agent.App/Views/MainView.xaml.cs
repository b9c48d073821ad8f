/*
 * Main window code-behind that binds the view model, keeps the log list scrolled to its newest
 * entry and stops the API host when the window closes.
 */
using Microsoft.Win32;
using MeltaVel.Agent.App.ViewModels;
using MeltaVel.Core.Helpers;
using System.Windows;
using Wpf.Ui.Controls;

namespace MeltaVel.Agent.App.Views
{
    /// <summary>
    /// Interaktionslogik für MainView.xaml
    /// </summary>
    public partial class MainView : FluentWindow
    {
        private readonly Core.Host.ApiHostService _apiHostService;

        public MainView(MainViewModel vm, Core.Host.ApiHostService apiHostService)
        {
            // Set before InitializeComponent so the bindings created from the XAML resolve against
            // the view model at once.
            DataContext = vm;

            InitializeComponent();
            Closing += MainView_Closing;

            Logs.Loaded += Logs_Loaded;

            _apiHostService = apiHostService;
        }

        private void Logs_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.Logs.CollectionChanged += (_, __) =>
                {
                    // The guard avoids indexing [^1] on an empty list, for example after the log
                    // collection is cleared.
                    if (Logs.Items.Count > 0)
                        Logs.ScrollIntoView(Logs.Items[^1]);
                };
            }
        }

        private async void MainView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The async void handler returns at its first await, so closing is neither cancelled
            // nor held back while StopAsync runs on the thread pool.
            await Task.Run(async () => { await _apiHostService.StopAsync(); });
        }
    }
}

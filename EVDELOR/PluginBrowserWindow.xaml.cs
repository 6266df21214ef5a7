/*
 * Shows the folders and discovered plugins held by Vst3PluginManager's static catalog, with
 * plugins sorted by name, and lets the user add or remove folders or pick a plugin. A folder
 * change runs a rescan on the UI thread, rebinds both lists and passes the scan result to the
 * owner when it is a MainWindow. Picking a plugin, by button or double-click, stores it in
 * SelectedPlugin and closes with DialogResult true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace EVDELOR
{
    public partial class PluginBrowserWindow : Window
    {
        public Vst3PluginInfo? SelectedPlugin { get; private set; }

        public PluginBrowserWindow()
        {
            InitializeComponent();
            RefreshFolders();
            RefreshPlugins();
        }

        private void RefreshFolders()
        {
            // Clearing ItemsSource first makes the list rebind even when the same collection
            // instance is assigned again, so changes made since the last bind appear.
            FoldersListBox.ItemsSource = null;
            FoldersListBox.ItemsSource = Vst3PluginManager.Vst3Folders;
        }

        /// <summary>Re-reads the folder and plugin lists — called by the owner after a
        /// background rescan.</summary>
        public void ReloadFromCatalog()
        {
            RefreshFolders();
            RefreshPlugins();
        }

        private void RefreshPlugins()
        {
            PluginsListBox.ItemsSource = null;
            // ToList binds a sorted snapshot, so later catalog changes show only after another
            // refresh.
            PluginsListBox.ItemsSource = Vst3PluginManager.DiscoveredPlugins.OrderBy(p => p.Name).ToList();
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Choose a VST plugin folder"
            };
            if (dialog.ShowDialog() == true)
            {
                Vst3PluginManager.AddPath(dialog.FolderName);
                // The rescan result is kept so it can be handed to the owner once both lists show
                // the new catalog.
                var r = Vst3PluginManager.ScanAndCache(null);
                RefreshFolders();
                RefreshPlugins();
                if (Owner is MainWindow main) main.NotifyPluginsChanged(r);
            }
        }

        private void RemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            // With no folder selected, nothing is removed or rescanned.
            if (FoldersListBox.SelectedItem is string folder)
            {
                Vst3PluginManager.RemovePath(folder);
                var r = Vst3PluginManager.ScanAndCache(null);
                RefreshFolders();
                RefreshPlugins();
                if (Owner is MainWindow main) main.NotifyPluginsChanged(r);
            }
        }

        private void PluginsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AddPlugin_Click(sender, e);
        }

        private void AddPlugin_Click(object sender, RoutedEventArgs e)
        {
            // A double-click with no plugin selected leaves the window open.
            if (PluginsListBox.SelectedItem is Vst3PluginInfo p)
            {
                SelectedPlugin = p;
                DialogResult = true;
                Close();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}

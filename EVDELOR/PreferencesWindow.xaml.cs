/*
 * Backs the preferences dialog. It shows a live input level meter, loads and saves audio and MIDI
 * settings, switches the color theme and manages VST plugin paths with a background scan. The
 * constructor fills the controls from stored settings while _isInitializing is true, so selection
 * events raised during loading don't write anything back. Each later audio change reloads the
 * stored settings, overwrites them from the controls, saves them and asks the owning MainWindow to
 * apply them. The meter polls the owner's InputLevel every 50 ms, and plugin scans run on a worker
 * thread.
 */
using NAudio.CoreAudioApi;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace EVDELOR
{
    public partial class PreferencesWindow : Window
    {
        private DispatcherTimer _levelTimer;
        private readonly Border[] _levelSegments = new Border[16];
        /// <summary>
        /// Starts at -1, which no computed count (0 to 16) can equal, so the first tick always
        /// paints the segments.
        /// </summary>
        private int _levelLit = -1;
        /// <summary>
        /// Setting SelectedIndex or IsChecked in the constructor raises change events. This flag
        /// makes SaveAudioPrefs and ThemeCombo_SelectionChanged ignore them, so half-loaded values
        /// are never saved.
        /// </summary>
        private bool _isInitializing = true; 
        
        // Tracks whether a background VST scan is currently in flight so
        // rapid presses can't spawn overlapping scans.
        private bool _pluginScanRunning = false;

        public PreferencesWindow()
        {
            InitializeComponent();
            // Index 0 is the Look & Feel panel in CategoryList_SelectionChanged.
            CategoryList.SelectedIndex = 0; 
            BuildInputMeter();
            _levelTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _levelTimer.Tick += (_, _) => UpdateInputMeter();
            _levelTimer.Start();
            // Stops the timer when the window closes, so it no longer polls the owner.
            Closed += (_, _) => _levelTimer?.Stop();
            
            LoadAudioDevices();
            
            // Set Theme Combo
            if (ThemeManager.CurrentTheme == "Light") ThemeCombo.SelectedIndex = 2;
            else if (ThemeManager.CurrentTheme == "Grey") ThemeCombo.SelectedIndex = 1;
            else ThemeCombo.SelectedIndex = 0;

            LoadVstPaths();

            _isInitializing = false; 
        }
        
        /// <summary>
        /// Creates the 16 unlit segments once. UpdateInputMeter only recolors them afterwards.
        /// </summary>
        private void BuildInputMeter()
        {
            PrefInputMeter.Children.Clear();
            for (int i = 0; i < _levelSegments.Length; i++)
            {
                var seg = new Border
                {
                    Width = 8, Height = 16, Margin = new Thickness(1, 0, 1, 0), CornerRadius = new CornerRadius(1.5),
                    Background = new SolidColorBrush(Color.FromRgb(0x1C, 0x1A, 0x28))
                };
                _levelSegments[i] = seg;
                PrefInputMeter.Children.Add(seg);
            }
        }
        
        private void UpdateInputMeter()
        {
            var win = Owner as MainWindow;
            float level = win?.InputLevel ?? 0f;
            // Clamping keeps the count between 0 and 16. For example, a level of 0.5 gives 0.5 ×
            // 16 = 8 lit segments. An unchanged count returns early, which skips the repaint.
            int lit = (int)Math.Round(Math.Clamp(level, 0f, 1f) * _levelSegments.Length);
            if (lit == _levelLit) return;
            _levelLit = lit;

            for (int i = 0; i < _levelSegments.Length; i++)
            {
                // frac is the segment's position from 0 to 1. With 16 segments, i = 9 gives 0.6,
                // which is green. i = 10 gives 0.667, which is yellow. i = 13 gives 0.867, which
                // is red. So segments 0 to 9 are green, 10 to 12 are yellow and 13 to 15 are red.
                float frac = _levelSegments.Length <= 1 ? 1f : i / (float)(_levelSegments.Length - 1);
                Color c = i < lit
                    ? (frac < 0.62f ? Color.FromRgb(0x30, 0xD1, 0x58)
                        : frac < 0.84f ? Color.FromRgb(0xFF, 0xCC, 0x00)
                        : Color.FromRgb(0xFF, 0x3B, 0x30))
                    : Color.FromRgb(0x1C, 0x1A, 0x28);
                // A frozen brush can't be modified, so it gets replaced. An unfrozen one is
                // recolored in place, which avoids a new brush per segment on every change.
                if (_levelSegments[i].Background is SolidColorBrush scb && !scb.IsFrozen) scb.Color = c;
                else _levelSegments[i].Background = new SolidColorBrush(c);
            }
        }

        private void LoadAudioDevices()
        {
            AudioSettings settings = AudioSettingsStore.Load();
            // These index mappings mirror SaveAudioPrefs. Any stored rate other than 48000 shows
            // as 44100, and any buffer size other than 512 or 2048 shows as 1024.
            PrefSampleRateCombo.SelectedIndex = settings.SampleRate == 48000 ? 1 : 0;
            PrefBufferCombo.SelectedIndex = settings.BufferFrames switch { 512 => 0, 2048 => 2, _ => 1 };
            PrefCountInCheck.IsChecked = settings.CountIn;
            LoadMidiInputs(settings.MidiInput);
            PrefMonitorCheck.IsChecked = settings.InputMonitor;
            // If enumeration throws, the device combos stay empty. SaveAudioPrefs then falls back
            // to the stored device IDs.
            try 
            {
                using var enumerator = new MMDeviceEnumerator();
                FillDevices(PrefInputDeviceCombo, enumerator, DataFlow.Capture, settings.InputDeviceId);
                FillDevices(PrefOutputDeviceCombo, enumerator, DataFlow.Render, settings.OutputDeviceId);
            } 
            catch (Exception) { }
        }
        private void LoadMidiInputs(string selected)
        {
            PrefMidiInputCombo.Items.Clear();
            // "None" occupies index 0 and has an empty Tag, so MIDI device i sits at item i + 1. A
            // stored name that matches no device leaves "None" selected.
            PrefMidiInputCombo.Items.Add(new ComboBoxItem { Content = "None", Tag = "" });
            int pick = 0;
            try
            {
                for (int i = 0; i < NAudio.Midi.MidiIn.NumberOfDevices; i++)
                {
                    var caps = NAudio.Midi.MidiIn.DeviceInfo(i);
                    PrefMidiInputCombo.Items.Add(new ComboBoxItem { Content = caps.ProductName, Tag = caps.ProductName });
                    if (caps.ProductName == selected) pick = i + 1;
                }
            }
            catch { }
            // The list always holds at least the "None" item here, so pick is what gets selected.
            PrefMidiInputCombo.SelectedIndex = PrefMidiInputCombo.Items.Count > 0 ? pick : -1;
        }
        private static void FillDevices(ComboBox box, MMDeviceEnumerator enumerator, DataFlow flow, string selectedId)
        {
            box.Items.Clear();
            // Only active endpoints are listed. A stored ID that isn't among them, or is empty,
            // leaves the first device selected.
            using var devices = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
            int pick = 0;
            for (int i = 0; i < devices.Count; i++)
            {
                // Each device is disposed after its name and ID are copied into the item.
                using var device = devices[i];
                box.Items.Add(new ComboBoxItem { Content = device.FriendlyName, Tag = device.ID });
                if (!string.IsNullOrEmpty(selectedId) && device.ID == selectedId) pick = i;
            }
            if (box.Items.Count > 0) box.SelectedIndex = pick;
        }
        private void AudioPref_Changed(object sender, SelectionChangedEventArgs e)
        {
            SaveAudioPrefs();
        }
        
        /// <summary>
        /// This overload serves the check boxes, which raise routed events rather than selection
        /// changes.
        /// </summary>
        private void AudioPref_Changed(object sender, RoutedEventArgs e)
        {
            SaveAudioPrefs();
        }

        private void SaveAudioPrefs()
        {
            // The null checks skip calls made before these controls are assigned. Loading the
            // stored settings first keeps any fields this dialog doesn't edit.
            if (_isInitializing || PrefSampleRateCombo == null || PrefBufferCombo == null) return;
            AudioSettings settings = AudioSettingsStore.Load();
            // A device list left empty (enumeration failed) keeps the stored device.
            settings.InputDeviceId = (PrefInputDeviceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? settings.InputDeviceId;
            settings.OutputDeviceId = (PrefOutputDeviceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? settings.OutputDeviceId;
            settings.SampleRate = PrefSampleRateCombo.SelectedIndex == 1 ? 48000 : 44100;
            settings.BufferFrames = PrefBufferCombo.SelectedIndex switch { 0 => 512, 2 => 2048, _ => 1024 };
            settings.CountIn = PrefCountInCheck.IsChecked ?? false;
            settings.InputMonitor = PrefMonitorCheck.IsChecked ?? false;
            // The MIDI input is stored by product name, and choosing "None" stores an empty
            // string.
            settings.MidiInput = (PrefMidiInputCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            AudioSettingsStore.Save(settings);
            (Owner as MainWindow)?.ApplySavedAudioSettings();
        }

        private void LoadVstPaths()
        {
            VstPathsListBox.Items.Clear();
            foreach(var p in Vst3PluginManager.Vst3Folders) VstPathsListBox.Items.Add(p);
        }
        /// <summary>
        /// Lets the borderless window be dragged by its header. DragMove is only called while the
        /// left button is down.
        /// </summary>
        private void Header_MouseDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when the handler runs before the panels exist. Otherwise it hides every
            // panel and then shows the one matching the selected category.
            if (PanelLookFeel == null) return;
            PanelLookFeel.Visibility = Visibility.Collapsed;
            PanelAudio.Visibility = Visibility.Collapsed;
            PanelMidi.Visibility = Visibility.Collapsed;
            PanelFileFolder.Visibility = Visibility.Collapsed;

            switch (CategoryList.SelectedIndex)
            {
                case 0: PanelLookFeel.Visibility = Visibility.Visible; break;
                case 1: PanelAudio.Visibility = Visibility.Visible; break;
                case 2: PanelMidi.Visibility = Visibility.Visible; break;
                case 3: PanelFileFolder.Visibility = Visibility.Visible; break;
            }
        }
        
        private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;

            // Dark is the default for any index other than 1 or 2.
            string theme = "Dark";
            if (ThemeCombo.SelectedIndex == 0) theme = "Dark";
            else if (ThemeCombo.SelectedIndex == 1) theme = "Grey";
            else if (ThemeCombo.SelectedIndex == 2) theme = "Light";

            // The theme is applied immediately, and the owning MainWindow persists the choice.
            ThemeManager.ApplyTheme(theme);

            (Owner as MainWindow)?.SaveTheme(theme);
        }
        
        private async void AddVstFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFolderDialog { Title = "Select VST Folder" };
                if (dialog.ShowDialog() != true) return;

                // The path is registered, the list is refreshed from
                // Vst3PluginManager.Vst3Folders, and then a scan is run. Any exception is shown in
                // the status text.
                Vst3PluginManager.AddPath(dialog.FolderName);
                LoadVstPaths();
                await RunPluginScanAsync();
            }
            catch (Exception ex) { VstScanStatus.Text = ex.Message; }
        }

        private async void AddVstFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select VST Plugin",
                    Filter = "VST Plugins (*.vst3;*.dll)|*.vst3;*.dll|All Files (*.*)|*.*",
                    Multiselect = true
                };
                if (dialog.ShowDialog() != true) return;

                // Each selected file is added as its own path before a single rescan.
                foreach(var name in dialog.FileNames) Vst3PluginManager.AddPath(name);
                LoadVstPaths();
                await RunPluginScanAsync();
            }
            catch (Exception ex) { VstScanStatus.Text = ex.Message; }
        }

        private async void RescanVst_Click(object sender, RoutedEventArgs e)
        {
            try { await RunPluginScanAsync(); }
            catch (Exception ex) { VstScanStatus.Text = ex.Message; }
        }

        private async System.Threading.Tasks.Task RunPluginScanAsync()
        {
            // A call made while a scan is running returns at once. Its caller's await then
            // completes without waiting for the ongoing scan.
            if (_pluginScanRunning) return;
            _pluginScanRunning = true;
            RescanVstButton.IsEnabled = false;
            VstScanBar.Visibility = Visibility.Visible;
            VstScanStatus.Text = "Scanning…";
            
            try
            {
                // Progress is created on the UI thread, so reports from the worker are posted back
                // there before they touch the status text.
                var progress = new System.Progress<string>(text => VstScanStatus.Text = text);
                // The scan runs on the thread pool, which keeps the window responsive. Its result
                // feeds the summary and the owner's plugin list.
                var result = await System.Threading.Tasks.Task.Run(() => Vst3PluginManager.ScanAndCache(progress));
                VstScanStatus.Text = $"Found {result.Total} ({result.Added} new)";
                
                (Owner as MainWindow)?.NotifyPluginsChanged(result);
            }
            finally
            {
                // These steps run even if the scan throws, so the button and progress bar are
                // restored. The exception still reaches the click handler, which shows its
                // message.
                _pluginScanRunning = false;
                RescanVstButton.IsEnabled = true;
                VstScanBar.Visibility = Visibility.Collapsed;
            }
        }
    }
}

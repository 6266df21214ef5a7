using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EVDELOR
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    [SuppressMessage("Maintainability", "CA1515:Consider making public types internal", Justification = "WPF application type must stay public for the XAML startup assembly.")]
    public partial class App : Application
    {
        /// <summary>
        /// The three handlers cover UI-thread, background-thread and unobserved task exceptions;
        /// each one logs through LogError before anything else.
        /// </summary>
        public App()
        {
        // 1. Excepciones en el hilo principal (la ventana/interfaz)
        DispatcherUnhandledException += App_DispatcherUnhandledException;

        // 2. Excepciones en hilos de fondo (Audio ASIO, WASAPI, VST3)
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        // 3. Excepciones asíncronas no observadas (Tasks)
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
        base.OnStartup(e);
        // Closing the splash would otherwise end the app under the default shutdown mode, because
        // it is the only visible window before the main one is ready.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The windows are made inside the try too: a failure there must also reach Shutdown.
        try
        {
            // 1. Mostrar la ventana de Splash
            var splash = new SplashWindow();
            splash.Show();

            // 2. Inicializar la MainWindow en segundo plano
            var mainWindow = new MainWindow();
            // Setting MainWindow before Show keeps the splash from being taken as the main window.
            Current.MainWindow = mainWindow;
            mainWindow.Opacity = 0;

            // Prevents the main window from appearing in the taskbar while it is
            // still initializing behind the splash.
            mainWindow.ShowInTaskbar = false;
            // The window is shown at zero opacity so its layout and handles exist while
            // InitializeAppAsync runs.
            mainWindow.Show(); // Mostrada pero a 0 de opacidad

            // 3. Conectar barra de carga del Splash con el método de inicialización
            var progressHandler = new Progress<(double percentage, string status)>(update =>
            {
                splash.UpdateProgress(update.percentage, update.status);
            });

            // ConfigureAwait(true) is required here: the code after this await touches WPF windows
            // and has to resume on the UI thread.
            await mainWindow.InitializeAppAsync(progressHandler).ConfigureAwait(true);

            // 4. Éxito: Cerrar splash y mostrar la ventana
            splash.Close();
            mainWindow.Opacity = 1.0;
            mainWindow.ShowInTaskbar = true;
            mainWindow.Focus();
            
            // Restore normal application shut down behavior
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        catch (Exception ex)
        {
            LogError(ex, "Startup");
            MessageBox.Show("Startup failed:\n" + ex.Message, "Startup error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Under OnExplicitShutdown nothing else ends the process after a failed start, so
            // Shutdown must be called explicitly.
            Shutdown();
        }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
        LogError(e.Exception, "UI Thread");
        MessageBox.Show("An unexpected interface error occurred:\n\n" + e.Exception.Message + "\n\nDetails were saved in the Logs folder.", "EVDELOR error", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the app running after an error on the UI thread.
        e.Handled = true; // Evitar que la aplicación se cierre
        }

        private void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
        // ExceptionObject is not always an Exception, so ex can be null; LogError skips logging in
        // that case.
        var ex = e.ExceptionObject as Exception;
        LogError(ex, "Background Thread (Fatal)");
        string msg = $"A critical error occurred in the audio engine or a background thread:\n\n{ex?.Message}\n\nThe application will close. The log was saved in the Logs folder.";
        // Dispatcher.Invoke blocks this thread until the message box is dismissed, so the message
        // is shown before the runtime ends the process.
        Current.Dispatcher.Invoke(() => MessageBox.Show(msg, "Critical error", MessageBoxButton.OK, MessageBoxImage.Error));
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
        LogError(e.Exception, "Task Scheduler");
        // Without SetObserved, the unobserved task exception stays unobserved.
        e.SetObserved(); // Silenciar posterior unhandled exception crash
        }

        private void LogError(Exception? ex, string source)
        {
        if (ex == null) return;
        try
        {
            // EnsureReady also migrates old files, so a crash log may run the migration.
            AppPaths.EnsureReady();
            var folder = AppPaths.LogsFolder;
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                 
            var path = Path.Combine(folder, "crash_log.txt");
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}]\n{ex}\n--------------------------------------------------\n\n";
            File.AppendAllText(path, entry);
        }
        catch
        {
            // Ignorar errores de escritura de logs para evitar crashes infinitos
        }
        }
    }

    /// <summary>
    /// Lightweight diagnostic log. Each message is appended with a timestamp
    /// to <c>record.log</c> in the logs folder.
    /// </summary>
    public static class AppLog
    {
        /// <summary>
        /// Each call reruns EnsureReady, so every log line pays for the directory checks and the
        /// migration checks.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                AppPaths.EnsureReady();
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine;
                File.AppendAllText(Path.Combine(AppPaths.LogsFolder, "record.log"), line);
                }
            catch
            {
                // Diagnostics never break the application.
            }
        }
    }

    /// <summary>
    /// Central storage location, decoupled from the executable directory. The
    /// application therefore keeps its library and settings even when the
    /// executable is replaced by an update.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>Root folder holding library, prefs, recordings and logs.</summary>
        public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVDELOR");

        public static string LibraryFile => Path.Combine(Root, "library.json");
        public static string FavoritesFile => Path.Combine(Root, "favorites.json");
        public static string ThemeFile => Path.Combine(Root, "theme.txt");
        public static string VstPathsFile => Path.Combine(Root, "vst_paths.json");
        public static string AudioSettingsFile => Path.Combine(Root, "audio.json");
        public static string RecordingsFolder => Path.Combine(Root, "Recordings");
        public static string RenderedFolder => Path.Combine(Root, "Rendered");
        public static string LogsFolder => Path.Combine(Root, "Logs");

        /// <summary>
        /// Creates the layout on first run and migrates anything that still
        /// lives next to the executable (state of earlier builds). Files are
        /// moved, falling back to a copy when a move fails.
        /// </summary>
        public static void EnsureReady()
        {
        // CreateDirectory does nothing for folders that already exist, so this is safe to repeat
        // on every call.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(RecordingsFolder);
        Directory.CreateDirectory(RenderedFolder);
        Directory.CreateDirectory(LogsFolder);

        // BaseDirectory is the executable folder; the files there are only moved when the
        // destination does not already have them.
        var local = AppDomain.CurrentDomain.BaseDirectory;
        MoveFile(Path.Combine(local, "library.json"), LibraryFile);
        MoveFile(Path.Combine(local, "theme.txt"), ThemeFile);
        MoveFile(Path.Combine(local, "vst_paths.json"), VstPathsFile);
        MoveDirectory(Path.Combine(local, "Recordings"), RecordingsFolder);
        MoveDirectory(Path.Combine(local, "Rendered"), RenderedFolder);
        MoveDirectory(Path.Combine(local, "Logs"), LogsFolder);
        }

        private static void MoveFile(string source, string dest)
        {
        try
        {
            // An existing destination always wins, so a stale copy next to the executable never
            // overwrites current data.
            if (!File.Exists(source) || File.Exists(dest)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Move(source, dest);
        }
        catch
        {
            // Migration is best-effort; a locked file is picked up next run.
            try { if (File.Exists(source) && !File.Exists(dest)) File.Copy(source, dest); } catch { }
        }
        }

        private static void MoveDirectory(string source, string dest)
        {
        try
        {
            if (!Directory.Exists(source)) return;
            Directory.CreateDirectory(dest);
            // Only top-level files are migrated; subfolders of the old folders are not descended
            // into.
            foreach (var f in Directory.GetFiles(source))
            {
                var d = Path.Combine(dest, Path.GetFileName(f));
                // Files that already exist in the destination are left alone, and the source copy
                // stays behind.
                if (File.Exists(d)) continue;
                try { File.Move(f, d); } catch { try { File.Copy(f, d); } catch { } }
            }
        }
        catch
        {
            // Best effort; files in use are retried on the next launch.
        }
        }
    }
}

/*
 * Shows a splash window that fades from transparent to opaque over 500 ms once it has loaded.
 * Callers report startup progress through UpdateProgress, which sets the bar value and the status
 * text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EVDELOR
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                DoubleAnimation fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500));
                BeginAnimation(OpacityProperty, fade);
            };
        }

        public void UpdateProgress(double value, string status)
        {
            LoadingProgress.Value = value;
            StatusText.Text = status;
        }
    }
}

/*
 * Sets up the main window: it shrinks its size to fit the screen's work area, links the hotkey
 * panel and the map panel once the window has loaded, and handles the custom title-bar buttons.
 * The hotkey panel owns the game folder. The map panel follows that folder through the
 * folder-changed event, and asks the hotkey panel to choose the executable when it has none.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Zallanor.Hotkey;
using Newtonsoft.Json;

namespace Zallanor
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            
            var wa = SystemParameters.WorkArea;
            // Minimums are lowered first, because a MinWidth or MinHeight still above the work
            // area would push the clamped Width and Height back up.
            MinWidth = Math.Min(MinWidth, wa.Width);
            MinHeight = Math.Min(MinHeight, wa.Height);
            Width = Math.Min(Width, wa.Width);
            Height = Math.Min(Height, wa.Height);

            versionText.Text = Program.Version;
            Title = "zallanor " + Program.Version;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached before Init, so a folder set during Init reaches the map
            // panel. The explicit SetFolder afterwards covers the case where no event was raised.
            hotkeyPanel.War3FolderChanged += f => mapPanel.SetFolder(f);
            mapPanel.ChooseRequested += (s, e2) => hotkeyPanel.ChooseWar3();
            hotkeyPanel.Init(this);
            mapPanel.SetFolder(hotkeyPanel.War3Folder);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            hotkeyPanel.Shutdown();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }
        private void BtnMin_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void BtnMax_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        private void Window_StateChanged(object sender, EventArgs e)
        {
            bool max = WindowState == WindowState.Maximized;
            // The 7-pixel inset applies only while maximized.
            rootBorder.Margin = max ? new Thickness(7) : new Thickness(0);
            btnMaxIcon.Data = (Geometry)FindResource(max ? "W.Restore" : "W.Max");
            btnMax.ToolTip = max ? "Thu về" : "Phóng to";
        }
    }
}

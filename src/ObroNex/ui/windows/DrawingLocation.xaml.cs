using LanvaRix.CAD.Model;
using System.Windows;

namespace ObroNex.ui.windows
{
    /// <summary>
    /// Sets where the user's drawings are kept; empty keeps them in the plug-in's cache folder.
    /// </summary>
    public partial class DrawingLocation : Window
    {
        public DrawingLocation()
        {
            InitializeComponent();
            // A location never set shows as an empty box.
            LocationTbx.Text = UserManager.Default.CurrentUser.DrawingLocation;
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the folder already typed.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = LocationTbx.Text })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    LocationTbx.Text = dialog.SelectedPath;
            }
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Trimmed; a blank entry is saved as empty, which means the cache folder.
            UserManager.Default.CurrentUser.DrawingLocation = LocationTbx.Text.Trim();
            // Saved at once, so the choice lasts beyond this session.
            UserManager.Default.Save();
            Close();
        }
    }
}

using Autodesk.AutoCAD.Runtime;
using LanvaRix.CAD.Component;
using LanvaRix.CAD.Model;
using LanvaRix.CAD.Windows;

namespace LanvaRix.CAD.Command
{
    public class LanvaRixCommand
    {
        /// <summary>
        /// Shows the palette: the drawings panel for a signed-in user, else the login. The palette keeps what it
        /// holds, as logging in and out replace it themselves.
        /// </summary>
        [CommandMethod("ShowLanvaRixWindow")]
        public void ShowLanvaRixWindow()
        {
            if (LanvaRixPaletteSet.Default.Count == 0)
            {
                if (UserManager.Default.CurrentUser.IsLogining)
                    LanvaRixPaletteSet.Default.Add("图纸", new DrawingsPanel());
                else
                    LanvaRixPaletteSet.Default.Add("登录", new UserLogin());
            }
            LanvaRixPaletteSet.Default.Show();
        }
    }
}

using Autodesk.AutoCAD.Runtime;
using LanvaRix.CAD.Component;
using LanvaRix.CAD.Model;
using LanvaRix.CAD.Windows;

namespace LanvaRix.CAD.Command
{
    public class LanvaRixCommand
    {
        /// <summary>
        /// Shows the palette, built anew as logging in and out build it: the drawings panel for a signed-in user,
        /// else the login. A palette already showing is left as it is.
        /// </summary>
        [CommandMethod("ShowLanvaRixWindow")]
        public void ShowLanvaRixWindow()
        {
            if (LanvaRixPaletteSet.Default.IsShowing) return;
            LanvaRixPaletteSet.Default.Clear();
            if (UserManager.Default.CurrentUser.IsLogining)
                LanvaRixPaletteSet.Default.Add("图纸", new DrawingsPanel());
            else
                LanvaRixPaletteSet.Default.Add("登录", new UserLogin());
            LanvaRixPaletteSet.Default.Show();
        }
    }
}

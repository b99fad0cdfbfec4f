using Autodesk.AutoCAD.ApplicationServices;

namespace LanvaRix.CAD.CADHelper
{
    /// <summary>
    /// Sends a command to AutoCAD as if typed in the active document.
    /// </summary>
    public class CommandExecutor
    {
        private readonly string _command;

        public CommandExecutor(string command)
        {
            _command = command;
        }

        public void Execute()
        {
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(_command + " ", true, false, false);
        }
    }
}

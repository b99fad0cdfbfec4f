/*
 * Describes a user message by its title, text, display type and status, plus optional callbacks
 * for a yes or no answer, and shows it on demand. The static factories and the constructor only
 * store these values, and nothing is displayed until Show is called. Show picks the channel from
 * the type. Message opens a modal Windows Forms message box whose icon and buttons follow the
 * status. Notifaction makes a NortevanNotification call chosen by status and passes it both
 * callbacks.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObroNex.Model;
using System;
using System.CodeDom;
using System.Windows.Forms;

namespace LanvaRix.CAD.Model
{
   public class NestMessage
    {
        public enum MessageStatus
        {
            Info,
            Warning,
            Error,
            Success,
            Ask
        }

        public enum MessageType
        {
            Notifaction,
            Message,
        }

        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        private string _message = "";
        /// <summary>
        /// Runs only after a Yes answer in a message box, or is handed on to the notification call.
        /// It may be null.
        /// </summary>
        private Action _yesAction;

        public Action YesAction
        {
            get { return _yesAction; }
            set { _yesAction = value; }
        }

        private Action _noAction;

        public Action NoAction
        {
            get { return _noAction; }
            set { _noAction = value; }
        }

        /// <summary>
        /// These defaults never survive construction, because the only constructor assigns every
        /// field.
        /// </summary>
        private MessageType _type = MessageType.Message;
        private MessageStatus _status = MessageStatus.Info;
        #region MakeMessage
        /// <summary>
        /// MakeText passes the type through, while the two helpers below fix it to Message or
        /// Notifaction.
        /// </summary>
        public static NestMessage MakeText(string title, MessageType type, MessageStatus status, string message = "", Action yesAction = null, Action noAction = null)
        {
            return new NestMessage(title, type, status, message, yesAction, noAction);
        }
        public static NestMessage MakeMessageText(string title, MessageStatus status, string message = "", Action yesAction = null, Action noAction = null)
        {
            return new NestMessage(title, MessageType.Message, status, message, yesAction, noAction);
        }
        public static NestMessage MakeNotifactionText(string title, MessageStatus status, string message = "", Action yesAction = null, Action noAction = null)
        {
            return new NestMessage(title, MessageType.Notifaction, status, message, yesAction, noAction);
        }
        #endregion MakeMessage
        public NestMessage(string title, MessageType type, MessageStatus status, string message = "", Action yesAction = null, Action noAction = null)
        {
            _message = message;
            _title = title;
            _type = type;
            _status = status;
            _yesAction = yesAction;
            _noAction = noAction;
        }
        /// <summary>
        /// The two checks are independent ifs. For a defined type exactly one branch runs, and a
        /// value outside the enum shows nothing.
        /// </summary>
        public void Show()
        {
            if (_type == MessageType.Notifaction) ShowNotifaction();
            if (_type == MessageType.Message) ShowMessage();
        }
        private void ShowMessage()
        {
            // Starts as None, so a status that matches no case leaves both callbacks untouched.
            DialogResult result = DialogResult.None;
            switch (_status)
            {
                case MessageStatus.Success:
                    result = MessageBox.Show(_message, _title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case MessageStatus.Info:
                    result = MessageBox.Show(_message, _title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case MessageStatus.Warning:
                    result = MessageBox.Show(_message, _title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                case MessageStatus.Error:
                    result = MessageBox.Show(_message, _title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                case MessageStatus.Ask:
                    // Only Ask offers Yes and No buttons, so only Ask can lead to either callback.
                    // Every other status shows OK and runs neither callback.
                    result = MessageBox.Show(_message, _title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    break;
            }
            // The callbacks run synchronously on the calling thread, after the modal box has
            // closed.
            if (result == DialogResult.Yes)
            {
                _yesAction?.Invoke();
            }
            if (result == DialogResult.No)
            {
                _noAction?.Invoke();
            }

        }
        private void ShowNotifaction()
        {
            // Ask has no case here, so a notification with Ask status displays nothing. For the
            // other four statuses, both callbacks are forwarded as they are.
            switch (_status)
            {
                case MessageStatus.Success:
                    NortevanNotification.ShowSuccess(_title, _message, _yesAction, _noAction);
                    break;
                case MessageStatus.Info:
                    NortevanNotification.ShowInfo(_title, _message, _yesAction, _noAction);
                    break;
                case MessageStatus.Warning:
                    NortevanNotification.ShowWarning(_title, _message, _yesAction, _noAction);
                    break;
                case MessageStatus.Error:
                    NortevanNotification.ShowError(_title, _message, _yesAction, _noAction);
                    break;
            }
        }
    }
}

// Stand-in for the studio host's dialogs (the host program is not in the tree). A dialog is a
// window shown through the window manager; the user's answer is a method call (Answer, Close),
// which hands the answer to the caller's callback and closes the dialog.
using System;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    public class MessageDialog : Window
    {
        public string Title { get; private set; }
        public string Message { get; private set; }

        public static MessageDialog ShowWarning(string _title, string _message)
        {
            MessageDialog dialog = new MessageDialog { Name = "MessageDialog", Title = _title, Message = _message };
            dialog.AddChild(new Label(_message) { Name = "message" });
            WindowManager.Main.AddWindow(dialog, false, true);
            WindowManager.Main.SetFocus(dialog);
            Core.Utils.StudioConsole.WriteLine(Core.Utils.eOutputStream.Output, _title + ": " + _message);
            return dialog;
        }
    }

    public partial class ConfirmDialog : Window
    {
        public enum eResult
        {
            CONFIRM,
            ACCEPT = CONFIRM,
            Yes = CONFIRM,
            CANCEL,
            No = CANCEL,
            ConfirmDialog_ButtonYes = CONFIRM,
        }

        public string Title { get; private set; }
        public string Message { get; private set; }
        private Action<eResult> m_callback;

        public static ConfirmDialog ShowDialog(string _layout, Action<eResult> _callback, string _message, string _title,
            object[] _messageArguments = null, bool _modal = true, int _defaultButton = -1, object[] _titleArguments = null, bool _showDontAskAgain = false)
        {
            ConfirmDialog dialog = new ConfirmDialog { Name = _layout, Title = _title, Message = _message, m_callback = _callback };
            dialog.AddChild(new Label(_message) { Name = "message" });
            WindowManager.Main.AddWindow(dialog, false, _modal);
            WindowManager.Main.SetFocus(dialog);
            return dialog;
        }

        /// <summary>The user answers: the caller's callback gets the answer and the dialog closes.</summary>
        public void Answer(eResult _result)
        {
            Action<eResult> callback = m_callback;
            m_callback = null;
            callback?.Invoke(_result);
            Close();
        }
    }
}

/*
 * GTK enumerations for colour space, file chooser action and window position. Members take
 * implicit values from 0 in declared order, so reordering them changes their values.
 */
namespace Core.CoreOS.System
{
    #region Public Enums

    public enum eGtkColorspace
    {
        RGB = 0
    }

    public enum eGtkFileChooserAction
    {
        GTK_FILE_CHOOSER_ACTION_OPEN,
        GTK_FILE_CHOOSER_ACTION_SAVE,
        GTK_FILE_CHOOSER_ACTION_SELECT_FOLDER,
        GTK_FILE_CHOOSER_ACTION_CREATE_FOLDER
    }

    public enum eGtkWindowPosition
    {
        GTK_WIN_POS_NONE,
        GTK_WIN_POS_CENTER,
        GTK_WIN_POS_MOUSE,
        GTK_WIN_POS_CENTER_ALWAYS,
        GTK_WIN_POS_CENTER_ON_PARENT
    }

    #endregion
}

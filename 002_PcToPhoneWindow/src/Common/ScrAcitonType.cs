namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// client server new and old use ,new server support multi parmater
    /// </summary>
    public enum ScrAcitonType
    {
        SCR_ACTION_GET_DEVICE_LIST = 10,

        SCR_ACTION_CREATE_MIRROR= 20,
        SCR_ACTION_USER_INPUT = 30,
        SCR_ACTION_CAPTURE_SCREEN = 40,
        SCR_ACTION_CAPTURE_VIDEO = 41,

        SCR_ACTION_SET_WINDOW_SIZE = 60,

        SCR_ACTION_FULL_SCREEN = 50,
        SCR_ACTION_QUIT_FULL_SCREEN = 51,
        SCR_ACTION_GOBACK_KEYDOWN = 52,
        SCR_ACTION_HOME_KEYDOWN = 53,
        SCR_ACTION_MENU_KEY_DONW = 54,
        SCR_ACTION_NOTIFY_PANEL_DOWN = 55,
        SCR_ACTION_NOTIFY_PANEL_COLLAPSE = 56,
        SCR_ACTION_QUIT = 100,
        SCR_ACTION_INPUT_TEXT = 101,
        SCR_ACTION_INIT_INPUT_WND=103,
        SCR_ACTION_SHOW_INPUT_WND=104,
        SCR_ACTION_SET_CURSOR=105,
        SCR_ACTION_TERMINATE = 107,
        
    }
}

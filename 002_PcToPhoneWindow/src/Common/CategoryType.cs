namespace PcToPhoneWindow.Common
{
    //lib atow and SDK agreement
    internal enum CategoryType
    {
        SCR_CATEGORY_UNKNOW,
        SCR_CATEGORY_FAILED,
        SCR_CATEGORY_LOG,

        SCR_CATEGORY_START_CONNECT_SERVER = 10,
        SCR_CATEGORY_CONNECT_OK = 20,

        SCR_CATEGORY_START_SERVER_INFO = 30,
        SCR_CATEGORY_SERVER_INFO = 40,

        SCR_CATEGORY_WINDOW_CREATED = 70,
        SCR_CATEGORY_WINDOW_SIZECHANGED = 71,

        SCR_CATEGORY_FIRST_FRAME = 90,

        SCR_CATEGORY_START_INPUT = 100,

        SCR_CATEGORY_FULLSCREEN = 110,
        SCR_CATEGORY_QUIT_FULLSCREEN = 111,

        SCR_CATEGORY_FILE_DRAG_BEGIN = 130,
        /// <summary>
        /// Implicitly 131, one after FILE_DRAG_BEGIN. FILE_DRAG_LEAVE is likewise 136.
        /// </summary>
        SCR_CATEGORY_FILE_DRAG_OVER,
        SCR_CATEGORY_FILE_DRAG_DROP = 135,
        SCR_CATEGORY_FILE_DRAG_LEAVE,

        SCR_CATEGORY_WIN_CHG_OVER = 200,

        SCR_CATEGORY_START_SDL_QUIT = 1000,
        /// <summary>
        /// Implicitly 1001.
        /// </summary>
        SCR_CATEGORY_START_SDL_QUIT_FINISH
    }
}

/*
 * Win32 user32 imports, plus a helper that removes the last entry of a window's system menu and
 * then redraws that window's menu bar. Window and menu handles are passed as int.
 */
using System.Runtime.InteropServices;

namespace DynoConfigurator
{
    class Base
    {
        [DllImport("user32")]
        public static extern int RemoveMenu(int systemMenu, int itemPosition, int flag);
        [DllImport("user32")]
        public static extern int GetSystemMenu(int systemMenu, int revert);

        [DllImport("user32")]
        public static extern int GetMenuItemCount(int systemMenu);

        [DllImport("user32")]
        public static extern int DrawMenuBar(int currentWindow);


        public void RemoveMenuItems(int window)
        {
            int itemCount;
            int MF_BYPOSITION = 0x400;
            int MF_REMOVE = 0x2;

            int SystemMenu = GetSystemMenu(window, 0);

            itemCount = GetMenuItemCount(SystemMenu);

            // itemCount - 1 is the position of the last entry, for example 6 for a menu of 7
            // items, and MF_BYPOSITION makes RemoveMenu read that argument as a position.
            RemoveMenu(SystemMenu, itemCount - 1, MF_REMOVE | MF_BYPOSITION);
            // The menu bar is redrawn so that the removed entry stops showing at once.
            DrawMenuBar(window);
        }

    }
}

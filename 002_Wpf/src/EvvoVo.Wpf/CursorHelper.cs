/*
 * Sets or clears the application-wide cursor override, ignoring any exception.
 */
using System.Windows.Input;

namespace EvvoVo.Wpf;

internal static class CursorHelper
{
    public static void Override(Cursor? cursor)
    {
        try
        {
            Mouse.OverrideCursor = cursor;
        }
        catch
        {
        }
    }
}

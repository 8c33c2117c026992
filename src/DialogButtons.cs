/*
 * Lists the dialog button choices as distinct power-of-two values, so several buttons can be
 * combined bitwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Liquid
{
    public enum DialogButtons
    {
        None = 0x00,
        OK = 0x01,
        Yes = 0x02,
        No = 0x04,
        Cancel = 0x08,
        Apply = 0x10,
        Close = 0x20,
    }
}

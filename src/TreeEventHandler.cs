/*
 * Declares the handler signature for tree events, taking the sender and tree event arguments.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Liquid
{
    public delegate void TreeEventHandler(object sender, TreeEventArgs e);
}

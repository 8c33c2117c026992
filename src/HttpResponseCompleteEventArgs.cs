/*
 * Event data type that adds no members to EventArgs.
 */
using System;

namespace Liquid.Components
{
    public class HttpResponseCompleteEventArgs : EventArgs
    {
    }
}

/*
 * Declares the callback that receives only the arguments of a completed HTTP response, with no
 * sender.
 */
namespace Liquid.Components
{
    public delegate void HttpResponseCompleteEventHandler(HttpResponseCompleteEventArgs e);
}

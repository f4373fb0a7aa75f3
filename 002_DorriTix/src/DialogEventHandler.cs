/*
 * Declares a delegate type taking a sender object and a DialogEventArgs, returning nothing.
 */
namespace DorriTix
{
    public delegate void DialogEventHandler(object sender, DialogEventArgs args);
}

/*
 * Declares a delegate type with no parameters and no return value.
 */
namespace DorriTix
{
    public delegate void EventManager();
}

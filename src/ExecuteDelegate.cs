/*
 * Parameterless delegate returning object, the same shape as ICommand.Execute.
 */
namespace Torrimex.Navsuite.CommandQueue
{
    public delegate object ExecuteDelegate();
}

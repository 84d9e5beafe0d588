/*
 * Delegate shapes for running a command, one reporting exceptions through out.
 */
using System;

namespace Torrimex.Navsuite.CommandQueue
{
    public delegate object ExecuteCommandDelegate(ICommand command);
    public delegate object ExecuteCommandDelegateWithOutException(ICommand command, out Exception exceptionThrown);
}

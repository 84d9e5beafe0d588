/*
 * Takes words from the command line, queues one command per word on a CommandQueue with a
 * one-second timeout, and then waits on three more commands. Each word's line is printed by its
 * command. The last three calls show a result, an exception handed back through an out parameter,
 * and a timeout.
 */
using System;
using System.Threading;

namespace Torrimex.Navsuite.CommandQueue.Example
{
    /// <summary>
    /// Queues a command for each argument on a CommandQueue with a timeout, and shows a result, a
    /// failure and a timeout coming back to the caller.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // With no words there is nothing to queue, so the usage line is printed and exit code
            // 1 is returned.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: mono Example.exe WORD...");
                return 1;
            }
            using (CommandQueue queue = new CommandQueue("Example", TimeSpan.FromSeconds(1)))
            {
                foreach (string word in args)
                {
                    // Accept does not wait for the command. Each lambda keeps its own word because
                    // foreach gives a fresh variable on each pass.
                    queue.Accept(new Command(() =>
                    {
                        char[] letters = word.ToCharArray();
                        Array.Reverse(letters);
                        Console.WriteLine("{0}: {1} letters, reversed {2}", word, word.Length, new string(letters));
                        return null;
                    }));
                }
                // Waits for the summed length of all words, boxed as object; for the words "ab"
                // and "cde" it is 5.
                object total = queue.AcceptAndWaitForResult(new Command(() => string.Concat(args).Length));
                Console.WriteLine("Letters in all: {0}", total);

                Exception exception;
                // The FormatException comes back through exception instead of being thrown into
                // Main, so its Message can be printed.
                queue.TryAcceptAndWaitForResult(new Command(() => { throw new FormatException(args[0] + " is not a command"); }), out exception);
                Console.WriteLine("Failing command: {0}", exception.Message);

                // The command waits on an event that is never set, so the one-second timeout ends
                // the wait; the tests expect a TimeoutException here.
                queue.TryAcceptAndWaitForResult(new Command(() => new ManualResetEvent(false).WaitOne()), out exception);
                Console.WriteLine("Blocked command: {0}", exception.GetType().Name);
            }
            return 0;
        }

        /// <summary>
        /// Runs the given function as the command's Execute.
        /// </summary>
        class Command : ICommand
        {
            private ExecuteDelegate _Execute;

            public Command(ExecuteDelegate execute)
            {
                _Execute = execute;
            }

            public object Execute()
            {
                return _Execute();
            }
        }
    }
}

/*
 * Contract for running a program with arguments, optionally in a given directory.
 */
namespace Intel.DigitalFence
{
    public interface IShell

    {
        string Execute(string command, string args, string path);

        string Execute(string command, string args);
    }
}

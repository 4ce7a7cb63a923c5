/*
 * Holds a take's id with its subtake names, and builds a generic command's payload as a two-entry
 * Hashtable under "command" and "args".
 */
using System.Collections;

namespace Kiin.Core.API
{
    public interface ITakeInfo
    {
        string Id { get; }

        string[] Subtakes { get; }
    }

    public class TakeInfo : ITakeInfo
    {
        public string Id { get; }

        public string[] Subtakes { get; }

        public TakeInfo(string id, string[] subtakes)
        {
            Id = id;
            // Keeps the caller's array itself, not a copy.
            Subtakes = subtakes;
        }
    }

    public static class KiinCommandEventData
    {
        public static Hashtable ToData(string command, string args)
        {
            return new Hashtable { ["command"] = command, ["args"] = args };
        }
    }
}

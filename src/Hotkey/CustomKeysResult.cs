/*
 * Plain field bag holding a success flag and message, a list of problem texts, several counters, a
 * file path and a game-running flag.
 */
using System.Collections.Generic;

namespace Zallanor.Hotkey
{
    // Kết quả của CustomKeysBuilder.Apply.
    public sealed class CustomKeysResult
    {
        public bool Ok;
        public string Message;
        public List<string> Problems = new List<string>();
        public int MapAbilities;
        public int MapsRead;
        public int Conflicts;
        public int Entries;
        public string FilePath;
        public bool GameRunning;
    }
}

using System.Collections;
using System.Collections.Generic;

namespace ArtemisAway
{
    // Walks a GameMap from its start index, skipping the client's null placeholders and destroyed objects
    // (their hit points are NaN): the loops that walk the map through it do not check for them.
    internal class GameEnumerator : IEnumerator<AwayTeamObject>
    {
        private readonly GameMap game_map;
        private int index;
        private AwayTeamObject current;

        public GameEnumerator (GameMap game_map)
        {
            this.game_map = game_map;
            // MoveNext increments before reading, so the object at start_index itself is never
            // returned; the first one checked is at start_index + 1.
            this.index = game_map.start_index;
        }

        public AwayTeamObject Current
        {
            get { return current; }
        }

        object IEnumerator.Current
        {
            get { return current; }
        }

        // The map index of Current.
        public int GetIndex ()
        {
            return index;
        }

        public bool MoveNext ()
        {
            List<AwayTeamObject> map = game_map.map;
            // Count is re-read on each pass, so objects appended during the walk are still
            // visited.
            while (++index < map.Count)
            {
                AwayTeamObject obj = map [index];
                if (obj != null && !obj.HasBeenDestroyed ())
                {
                    current = obj;
                    return true;
                }
            }
            // Pinning index at Count keeps later MoveNext calls returning false, and GetIndex
            // reports Count once the walk is over.
            index = map.Count;
            current = null;
            return false;
        }

        public void Reset ()
        {
            index = game_map.start_index;
            // Current stays null until the next MoveNext.
            current = null;
        }

        public void Dispose ()
        {
        }
    }
}

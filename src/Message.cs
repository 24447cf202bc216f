using Android.Graphics;

using System;
using System.Resources;

namespace ArtemisAway
{
    // Chat Message class
    // Overloaded in case strings are provided by the code instead of an index into default_text[][]
    public class Message
    {
        /// <summary>
        /// Sender types that pick the prefix and color. Any other value gets no prefix and black
        /// text.
        /// </summary>
        public const int SHIP = 0;
        public const int ENEMY = 1;
        public const int NATIVE = 2;
        public const int ALLY = 3;

        private readonly int type;
        private readonly string line_one;
        private readonly string line_two;
        private readonly int id;

        // Used to deal with Chat Buttons, which correspond to pre-defined strings with a given index
        public Message(int communicator, int choice, int id)
        {
            type = communicator;
            // ALLY_DIRECT displays as ALLY, but the text lookup below uses the raw communicator,
            // so it keeps its own row in default_text.
            if (type == LeaderView.COMMUNICATOR_ALLY_DIRECT)
                type = ALLY;

            string text = default_text[communicator][choice];

            // Messages over 14 characters split at the last space at or before index 14.
            // "Patrolling this area" has that space at 10, giving "Patrolling" and "this area".
            if (text.Length > 14)
            {
                int spaceIndex = text.LastIndexOf(' ', 14);
                line_one = text.Substring(0, spaceIndex);
                // Line two takes the whole remainder, however long.
                line_two = text.Substring(spaceIndex + 1);
            }
            else
            {
                line_one = text;
                line_two = "";
            }

            this.id = id;
        }

        //  Used to deal with Mission-generated Chat Messages that don't fit the default array
        public Message(int communicator, string text, int id)
        {
            type = communicator;
            if (type == LeaderView.COMMUNICATOR_ALLY_DIRECT)
                type = ALLY;

            if (text.Length > 14)
            {
                int spaceIndex = text.LastIndexOf(' ', 14);
                // Text with no space in its first 15 characters is hard-cut at 14 instead.
                line_one = text.Substring(0, spaceIndex < 0 ? 14 : spaceIndex); ;
                line_two = text.Substring(spaceIndex < 0 ? 14 : spaceIndex + 1);
            }
            else
            {
                line_one = text;
                line_two = "";
            }

            this.id = id;
        }

        //  Line one contains the name of the sender (Ship, Enemy, etc...)
        public string GetLineOne()
        {
            switch (type)
            {
                case SHIP:
                    return "SHIP: " + line_one;
                case ENEMY:
                    return "ENEMY: " + line_one;
                case NATIVE:
                    return "ALIEN: " + line_one;
                case ALLY:
                    return "ALLY: " + line_one;
                default:
                    return line_one;
            }
        }

        // Line two will be empty depending on the length of the message text
        public string GetLineTwo()
        {
            return line_two;
        }

        // Color is set based on the sender
        public Color GetColor(Color ship_color)
        {
            switch (type)
            {
                case SHIP:
                    return ship_color;
                case ENEMY:
                    return Color.Red;
                case NATIVE:
                    return Color.Yellow;
                case ALLY:
                    return Color.Cyan;
                default:
                    return Color.Black;
            }
        }

        // Returns true if the message is the one located at <index>
        public bool IsIndex(int index)
        {
            return index == id;
        }

        /// <summary>
        /// Rows are indexed by communicator and columns by choice; each row holds five lines.
        /// </summary>
        private static readonly string[][] default_text = new[] { new[]{ "No further orders, Away Team", "Resupply not yet available", "No resources to gather", "Placeholder for calculated score", "Extra" },
                                                                  new[]{ "We will never surrender to you!", "Your insults are foolish", "Do not try to bluff us...", "You have nothing we want", "Extra" },
                                                                  new[]{ "Please help us, strangers!", "Select location to move to", "We are not warriors! Help us!", "Goodbye, until we meet again", "Extra" },
                                                                  new[]{ "Patrolling this area", "Select location to defend", "Select enemy to attack", "Thanks for the help, away team", "Awaiting movement orders" },
                                                                  new[]{ "Heading for your location", "Retreating from the battle", "Circling to the left", "Circling to the right", "Move order canceled"} };
    }

}

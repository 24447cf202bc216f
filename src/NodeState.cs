namespace ArtemisAway
{
    // Where a repair grid node sends the line; RIGHT (straight on) is the default of a fresh grid.
    public enum NodeState
    {
        /// <summary>
        /// The first member is zero, so default values and new arrays read as RIGHT.
        /// </summary>
        RIGHT,
        UP,
        DOWN
    }
}

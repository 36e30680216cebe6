namespace StorageTerminal
{
    /// <summary>How the terminal sorts its list.</summary>
    internal enum SortMode
    {
        /// <summary>
        /// Selected by the sort buttons in TerminalUi; adding a value needs its own button there.
        /// </summary>
        Name,
        Type,
        Amount
    }
}

namespace CommandLine
{
    /// <summary>
    /// Stand-in for the missing half of the user check: its logic is not in this tree, so it
    /// refuses every user.
    /// </summary>
    public static partial class DomainChecker
    {
        private static bool a()
        {
            return false;
        }
    }
}

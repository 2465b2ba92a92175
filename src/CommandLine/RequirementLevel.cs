/*
 * Three levels: something is not needed, optional, or mandatory.
 */
namespace CommandLine
{
    public enum RequirementLevel
    {
        NotNeeded,
        Optional,
        Must
    }
}

/*
 * Stores the last argument list passed to InfoCallback in a shared static field.
 */
namespace CommandLine
{
	using Calendar;

	public static class ArgumentContext
	{
		public static Argumentlist access;

        public static void InfoCallback(Argumentlist args)
        {
            access = args;
        }
    }
}

/*
 * Returns true when the current user's domain name begins with a fixed five-letter uppercase
 * prefix, compared case-sensitively; otherwise the result of a() decides.
 */
using System;

namespace CommandLine
{
    public static partial class DomainChecker
    {
        public static bool IsNorviniaUser()
        {
            string str = Environment.UserDomainName;
            // The length test runs first, so indexing the first five characters cannot go out of
            // range.
            if (str.Length >= 5
                && str[0] == 'S'
                && str[1] == 'A'
                && str[2] == 'T'
                && str[3] == 'E'
                && str[4] == 'L')
                return true;
            else
            {
                if (a())
                    return true;
                return false;
            }
        }
    }
}

/*
 * Tests for the working-day count, the period ranges and the culture handling of BusinessCalendar,
 * and for two second-precision formats that DateTimeParser accepts.
 */
using System.Globalization;
using Calendar;
using Xunit;

namespace Flasher.Tests
{
    /// <summary>
    /// The working-day calendar (holidays as "dd.MM." entries) and the trace's date parser.
    /// </summary>
    public class CalendarTests
    {
        [Fact]
        public void BusinessDaysAreTheWorkingDaysOfTheSpan()
        {
            var calendar = new BusinessCalendar();
            // Monday 2 March 2026 to Sunday 8 March: five working days, no holiday
            Assert.Equal(5, calendar.CountBusinessDays(new DateTime(2026, 3, 2), new DateTime(2026, 3, 8)));
        }

        [Fact]
        public void PeriodRangesStartAtMidnightAndAQuarterHasThreeMonths()
        {
            var calendar = new BusinessCalendar();
            DateTime start, end;
            calendar.GetPeriodRange(new DateTime(2026, 3, 10, 10, 30, 0), BusinessCalendar.PeriodUnit.Month, 0, out start, out end, false);
            Assert.Equal(new DateTime(2026, 3, 1), start);
            // A quarter offset of 1 from 10 March must span 1 June to 31 August 23:59:59: three
            // whole months, ending one second before midnight.
            calendar.GetPeriodRange(new DateTime(2026, 3, 10), BusinessCalendar.PeriodUnit.Quarter, 1, out start, out end, false);
            Assert.Equal(new DateTime(2026, 6, 1), start);
            Assert.Equal(new DateTime(2026, 8, 31, 23, 59, 59), end);
        }

        [Fact]
        public void AWeekdayCheckKeepsTheThreadsCulture()
        {
            // The culture is saved here and restored in finally, so the en-US setting does not
            // reach later tests that run on this thread.
            CultureInfo original = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // 7 March 2026 is a Saturday.
                Assert.False(new BusinessCalendar().IsWorkingDay(new DateTime(2026, 3, 7)));
                Assert.Equal("en-US", CultureInfo.CurrentCulture.Name);
            }
            finally
            {
                CultureInfo.CurrentCulture = original;
            }
        }

        [Theory]
        [InlineData("2024-01-02 10:20:30")]
        [InlineData("2024-01-02T10:20:30Z")]
        public void ADateWithSecondsParses(string input)
        {
            DateTime parsed;
            Assert.True(DateTimeParser.TryParse(true, DateTime.MinValue, input, out parsed));
            // DateTime equality ignores Kind, so the Z input passes only if it keeps the
            // wall-clock time 10:20:30 and is not shifted to local time.
            Assert.Equal(new DateTime(2024, 1, 2, 10, 20, 30), parsed);
        }
    }
}

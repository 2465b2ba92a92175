/*
 * Answers working-day questions against a configurable holiday list and computes date windows.
 * Weekend and holiday checks feed IsNonWorkingDay, which drives both AddBusinessDays, stepping
 * forward from the current moment, and CountBusinessDays, summing fractional working time between
 * two instants. GetPeriodRange turns a unit and a relative offset into a start and an end instant,
 * sending day and week units to CalculateWeekRange and month and quarter units to
 * GetMonthBoundary. The holiday string is the only instance state, so every working-day result
 * depends on what SetHolidays last stored.
 */
using System;

namespace Calendar
{
    public class BusinessCalendar
    {
        public enum PeriodUnit
        {
            Day = 0,
            Week = 1,
            BiWeek = 2,
            FourWeeks = 3,
            Month = 4,
            Quarter = 5
        }

        public const int iSecondsPerDay = 86400;

        // dd.MM.
        protected string strCfgHolidays = "01.01.,06.01.,22.04.,25.04.,01.05.,02.06.,24.06.,06.12.,24.12.,25.12.,26.12.,";


        public BusinessCalendar()
        {

        }

        /// <summary>
        /// The string replaces the whole list and is matched by substring in IsHoliday, so entries
        /// must use the same two-digit day and month form with trailing dots; the commas are never
        /// parsed.
        /// </summary>
        public void SetHolidays(string holidays)
        {
            strCfgHolidays = holidays;

        }

        public string GetHolidays()
        {
            return strCfgHolidays;
        }

        public bool IsHoliday(DateTime d)
        {
            // The invariant culture fixes the digits and dots whatever the thread culture is, so a
            // day formatted as 25.12. matches if that text appears anywhere in the list; the year
            // is ignored, so each entry recurs every year.
            string strDate = d.ToString("dd.MM.", System.Globalization.CultureInfo.InvariantCulture);

            if (this.strCfgHolidays.Contains(strDate))
            {
                return true;
            }

            return false;
        }

        public bool IsWeekend(DateTime d)
        {
            if (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Maps DayOfWeek to a Monday-based index, Monday 0 through Sunday 6; CalculateWeekRange
        /// subtracts this many days to reach the Monday of the week.
        /// </summary>
        public int GetWeekdayIndex(DateTime d)
        {
            // Week starts on Monday
            switch (d.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    return 0;
                case DayOfWeek.Tuesday:
                    return 1;
                case DayOfWeek.Wednesday:
                    return 2;
                case DayOfWeek.Thursday:
                    return 3;
                case DayOfWeek.Friday:
                    return 4;
                case DayOfWeek.Saturday:
                    return 5;
                case DayOfWeek.Sunday:
                    return 6;
                default:
                    return 0;
            }
        }


        public bool IsNonWorkingDay(DateTime d)
        {
            if (IsWeekend(d) == true || IsHoliday(d) == true)
            {
                return true;
            }
            return false;
        }

        public bool IsWorkingDay(DateTime d)
        {
            if (IsNonWorkingDay(d) == true)
            {
                return false;
            }
            return true;
        }

        // iDayCountIncrement=+1 => relative next day, in sense of only working days are counted
        public DateTime AddBusinessDays(double dPeriodLength, int iDayCountIncrement)
        {
            int iWorkingDays = 0;
            // Counting starts from the current moment, and the returned value keeps its time of
            // day; only the date moves.
            DateTime rDueDate = DateTime.Now;

            // With no increment and a length that rounds to zero, the current moment itself is
            // returned, even if today is a non-working day.
            if (iDayCountIncrement < 1 && (dPeriodLength < 0.5))
            {
                return rDueDate;
            }


            // The target is the length plus 0.5, truncated, plus the increment: length 2.4 with
            // increment 1 gives (int)2.9 + 1 = 3, so starting on a Friday the loop skips Saturday
            // and Sunday and stops on Wednesday, assuming no holidays. Whenever the loop runs, the
            // result is a working day.
            while (iWorkingDays < (int)(dPeriodLength + 0.5) + iDayCountIncrement)
            {
                rDueDate = rDueDate.AddDays(1);


                if (IsNonWorkingDay(rDueDate) == false)
                {
                    iWorkingDays++;
                }
            }

            return rDueDate;

        }

        public string AddBusinessDaysAsString(double dPeriodLength, int iDayCountIncrement)
        {
            // Same computation as AddBusinessDays, returned as a year-month-day string without the
            // time.
            DateTime rDueDate = this.AddBusinessDays(dPeriodLength, iDayCountIncrement);

            return rDueDate.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// iType is the period length in days and iValue the offset in periods relative to dtDate.
        /// With bWorkingDays set the window is aligned: weeks and longer begin on a Monday, and
        /// iValue 0 runs from that start up to dtDate itself. Otherwise it is a rolling window of
        /// iType days ending one second before dtDate plus iValue periods, keeping dtDate's time of
        /// day. The flag only picks between these two layouts; no weekend or holiday check happens
        /// here.
        /// </summary>
        protected void CalculateWeekRange(DateTime dtDate, int iType, int iValue, out DateTime dtStart, out DateTime dtEnd, bool bWorkingDays)
        {
            // Handling also the same as weeks, just offset depends dep.on the firstday ...
            if (bWorkingDays)
            {
                DateTime dtStartDate = dtDate;
                // For 7, 14 and 28 the start moves back to Monday; for 14 and 28 it moves back a
                // further iType - 7 days, so a two-week period starts on the previous week's
                // Monday and a four-week period three weeks before this week's Monday.
                if (iType > 6)
                {
                    // modify period start on Monday
                    dtStartDate = dtDate.AddDays((-1) * this.GetWeekdayIndex(dtDate));

                    if (iType > 7)
                    {
                        dtStartDate = dtStartDate.AddDays((-1) * (iType - 7));
                    }

                }

                TimeSpan ts = dtStartDate.TimeOfDay;
                // Strips the time of day but leaves one millisecond, so 10:00 becomes
                // 00:00:00.001; times under one second are left as they are.
                if (ts.TotalSeconds >= 1) {
                    dtStartDate = dtStartDate.AddSeconds(-1 * (ts.TotalSeconds - 0.001));
                }
                

                // Example: Week with dtDate on a Wednesday at 10:00 and iValue -1 starts on the
                // previous week's Monday at 00:00:00.001 and ends seven days later minus one
                // second, on Sunday at 23:59:59.001.
                dtStart = dtStartDate.AddDays((iType) * iValue);

                // end
                if (iValue == 0)
                {
                    dtEnd = dtDate;
                }
                else
                {
                    dtEnd = dtStart.AddDays(iType).AddSeconds(-1);
                }
            }
            else
            {
                // Rolling layout: Day with iValue 0 runs from dtDate minus one day up to dtDate
                // minus one second.
                dtStart = dtDate.AddDays((iType) * (iValue - 1));
                dtEnd = dtDate.AddDays((iType) * (iValue)).AddSeconds(-1);
            }

            return;
        }

        /// <summary>
        /// The out values are preset because a PeriodUnit cast from an undefined integer matches no
        /// case, leaving start at DateTime.MinValue and end at dtDate. bWorkingDays only affects
        /// the day and week units.
        /// </summary>
        public void GetPeriodRange(DateTime dtDate, PeriodUnit iType, int iValue, out DateTime dtStart, out DateTime dtEnd, bool bWorkingDays)
        {

            dtStart = DateTime.MinValue;
            dtEnd = dtDate;

            switch (iType)
            {

                case PeriodUnit.Day:
                    CalculateWeekRange(dtDate, 1, iValue, out dtStart, out dtEnd, bWorkingDays);

                    break;
                case PeriodUnit.Week:
                    CalculateWeekRange(dtDate, 7, iValue, out dtStart, out dtEnd, bWorkingDays);
                    break;
                case PeriodUnit.BiWeek:
                    CalculateWeekRange(dtDate, 14, iValue, out dtStart, out dtEnd, bWorkingDays);
                    break;
                case PeriodUnit.FourWeeks:
                    CalculateWeekRange(dtDate, 28, iValue, out dtStart, out dtEnd, bWorkingDays);
                    break;
                case PeriodUnit.Month:
                    dtStart = GetMonthBoundary(dtDate, iValue, false);
                    dtEnd = GetMonthBoundary(dtDate, iValue, true);
                    break;
                case PeriodUnit.Quarter:
                    // Quarters step in threes from dtDate's own month rather than following
                    // calendar quarters: with iValue 0 and dtDate in May the range runs from the
                    // first of May to the end of July.
                    dtStart = GetMonthBoundary(dtDate, iValue * 3, false);
                    dtEnd = GetMonthBoundary(dtDate, iValue * 3 + 2, true);
                    break;

            }

            return;

        }

        // Set Start & End as first & last day of the month (add month relative to current month)
        public DateTime GetMonthBoundary(DateTime dtDate, int iValue, bool bEnd)
        {
            DateTime dtStartDate = dtDate;

            // Pinning the day to 15, which every month has, lets AddMonths shift the month without
            // clamping the day.
            if (dtStartDate.Day != 15)
            {
                dtStartDate = dtStartDate.AddDays((-1) * (dtStartDate.Day - 15));
            }

            dtStartDate = dtStartDate.AddMonths(iValue);

            if (bEnd == true)
            {
                if (dtStartDate.Day != DateTime.DaysInMonth(dtStartDate.Year, dtStartDate.Month))
                {
                    dtStartDate = dtStartDate.AddDays(DateTime.DaysInMonth(dtStartDate.Year, dtStartDate.Month) - dtStartDate.Day);
                }

                // After moving to the last day of the month the time is raised to 23:59:59: a time
                // of 10:00:00.5 is 36000.5 seconds, so adding 50398.5 lands on 86399. A time
                // already inside the day's last second is left unchanged.
                TimeSpan ts = dtStartDate.TimeOfDay;

                // Add for the milliseconds count
                if (ts.TotalSeconds < 86399)
                {
                    dtStartDate = dtStartDate.AddSeconds(86399 - ts.TotalSeconds);
                }
            }
            else
            {
                // Moves to the first of the month and then back to midnight exactly, so iValue -1
                // from any day of a month gives the first of the previous month at 00:00.
                if (dtStartDate.Day > 1)
                {
                    dtStartDate = dtStartDate.AddDays((-1) * (dtStartDate.Day - 1));
                }

                TimeSpan ts = dtStartDate.TimeOfDay;

                // Moves the start back to midnight.
                if (ts.TotalSeconds > 0)
                {
                    // Add for the milliseconds count
                    dtStartDate = dtStartDate.Subtract(ts);
                }
            }

            return dtStartDate;

        }



        /// <summary>
        /// Compares calendar date parts only; time of day and DateTimeKind are ignored.
        /// </summary>
        public bool IsSameDay(DateTime dt1, DateTime dt2)
        {
            if (dt1.Year == dt2.Year && dt1.Month == dt2.Month && dt1.Day == dt2.Day)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns working time in days as a fraction: the first day counts from dtStart's time to
        /// midnight, the last from midnight to dtEnd's time, whole working days between count 1 and
        /// non-working days count 0. Example with no holidays: Monday 18:00 to Wednesday 06:00
        /// gives 0.25 + 1 + 0.25 = 1.5.
        /// </summary>
        public double CountBusinessDays(DateTime dtStart, DateTime dtEnd)
        {

            double iDays = 0;

            DateTime dt;

            TimeSpan tsS = dtStart.Subtract(DateTime.MinValue);
            TimeSpan tsE = dtEnd.Subtract(DateTime.MinValue);

            // DateTime.MinValue is midnight, so truncating TotalDays gives each instant's day
            // number and the difference the calendar days crossed; the loop visits iRows + 1 days.
            // If dtEnd falls on an earlier day, iRows is negative and the result is 0.
            int iRows = (int)tsE.TotalDays - (int)tsS.TotalDays;

            for (int i = 0; i <= iRows; i++)
            {
                // dt keeps dtStart's time of day, but only its date matters to IsWorkingDay and
                // IsSameDay.
                dt = dtStart.AddDays(i);
                // Only working days add to the total.
                if (this.IsWorkingDay(dt) == true)
                {
                    if (this.IsSameDay(dtStart, dtEnd))
                    {
                        // Start and end share a day, so the result is assigned rather than added;
                        // the loop visits only that one day.
                        iDays = dtEnd.Subtract(dtStart).TotalDays;

                    }
                    else if (this.IsSameDay(dt, dtStart))
                    {
                        iDays = iDays + (1 - (dtStart.TimeOfDay.TotalDays));

                    }
                    else if (this.IsSameDay(dt, dtEnd)) // max value inclusive
                    {
                        iDays = iDays + (dtEnd.TimeOfDay.TotalDays);
                    }
                    else
                    {
                        iDays = iDays + 1;
                    }
                }
            }

            return iDays;

        }

    }
}

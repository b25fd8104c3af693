/*
 * Checks staff time accounting built from four daily punch times. DayReport turns the punches into
 * working and break time with validity flags. MonthReport makes one day per calendar day from
 * contract rows, leaves and punches, either passed in or read from the database. YearReport holds
 * the months and sums their differences. The expected differences follow from the Contract
 * helper's 480-minute days on weekdays 1 to 5.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Melvinix.Tests
{
    public class StaffTimeTests
    {
        [Fact]
        public void EvaluateServicePunchPatterns()
        {
            // 08:00 to 12:00 is 4h and 12:45 to 17:00 is 4h15, giving 8h15 worked and 45 minutes
            // of break.
            var day = new DayReport();
            day.EvaluateService("08:00:00", "12:00:00", "12:45:00", "17:00:00");
            Assert.Equal(new TimeSpan(8, 15, 0), day.WorkingTime);
            Assert.Equal(new TimeSpan(0, 45, 0), day.BreakTime);
            Assert.True(day.IsValid);

            day = new DayReport();
            // With only arrival and departure, the full 8h span counts as work and the day is
            // flagged as without pause.
            day.EvaluateService("08:00:00", "", "", "16:00:00");
            Assert.Equal(new TimeSpan(8, 0, 0), day.WorkingTime);
            Assert.True(day.IsWithoutPause);

            day = new DayReport();
            // A missing departure, or a missing arrival, makes the day invalid, and no working
            // time is counted.
            day.EvaluateService("08:00:00", "", "", "");
            Assert.False(day.IsValid);
            Assert.Equal(TimeSpan.Zero, day.WorkingTime);

            day = new DayReport();
            day.EvaluateService("", "", "", "16:00:00");
            Assert.False(day.IsValid);

            // On the current day an arrival alone stays valid and already yields positive working
            // time.
            day = new DayReport { IsToday = true };
            day.EvaluateService("00:00:00", "", "", "");
            Assert.True(day.IsValid);
            Assert.True(day.WorkingTime > TimeSpan.Zero);
        }

        /// <summary>
        /// Five contract rows, one for each weekday 1 to 5, each with 480 minutes, from 1 January
        /// 2019 to 31 December of lastYear.
        /// </summary>
        static DataTable Contract(int lastYear = 2020)
        {
            var t = new DataTable();
            foreach (var c in new[] { "duration", "weekDay", "yearD", "monthD", "dayD", "yearF", "monthF", "dayF" }) t.Columns.Add(c, typeof(int));
            for (int d = 1; d <= 5; d++) t.Rows.Add(480, d, 2019, 1, 1, lastYear, 12, 31);
            return t;
        }

        /// <summary>
        /// Seven int columns for dates and duration, then four text columns. Each row array must
        /// follow this column order.
        /// </summary>
        static DataTable Leaves(params object[][] rows)
        {
            var t = new DataTable();
            foreach (var c in new[] { "conGesYearD", "conGesMonthD", "conGesDayD", "conGesYearF", "conGesMonthF", "conGesDayF", "conGesDuree" }) t.Columns.Add(c, typeof(int));
            foreach (var c in new[] { "conGesComm", "cgsTypTexte", "cgsTypImage", "cgsTypAbrev" }) t.Columns.Add(c);
            foreach (var r in rows) t.Rows.Add(r);
            return t;
        }

        [Fact]
        public void MonthReportFromGivenPunches()
        {
            var punches = new DataTable();
            punches.Columns.Add("myday", typeof(int));
            foreach (var c in new[] { "horTime1", "horTime2", "horTime3", "horTime4" }) punches.Columns.Add(c);
            punches.Rows.Add(2, "08:00:00", "12:00:00", "12:30:00", "17:00:00"); // Monday 2 March 2020: +30min
            punches.Rows.Add(3, "08:00:00", "", "", "");                         // invalid: -8h
            // A full-day recovery on 4 March with no duration, and a 120-minute mission on 5
            // March.
            var leaves = Leaves(new object[] { 2020, 3, 4, 2020, 3, 4, null, "", "Récupération", "r.png", "R" },
                                new object[] { 2020, 3, 5, 2020, 3, 5, 120, "réunion", "Mission", "m.png", "M" });
            var month = new MonthReport("7", 2020, 3, Contract(), leaves, punches);
            Assert.Equal(31, month.Days.Count);
            // Days[0] is Sunday 1 March, so each index is the day of the month minus one.
            Assert.True(month.Days[0].IsWeekEndDay);
            Assert.Equal(new TimeSpan(0, 30, 0), month.Days[1].TimeDifference);
            // The short message lists the punches, then the worked time and the pause, then the
            // difference.
            Assert.Equal("08:00:00 - 12:00:00 - 12:30:00 - 17:00:00 (8h30min / p:30min)\n+30min", month.Days[1].shortmessage.ToString());
            Assert.Equal(new TimeSpan(-8, 0, 0), month.Days[2].TimeDifference);
            Assert.Equal(TimeSpan.Zero, month.Days[3].TimeDifference);
            // The recovery day records 8h of special recuperation, and its own difference stays
            // zero.
            Assert.Equal(new TimeSpan(8, 0, 0), month.Days[3].SpecialRecuperation);
            // The 2h mission counts toward the 8h due, leaving -6h.
            Assert.Equal(new TimeSpan(-6, 0, 0), month.Days[4].TimeDifference);
            Assert.Contains("Mission : 2h0min (réunion)", month.Days[4].message.ToString());
            // 22 working days: +30min, -8h, recovery (0 and -8h taken back), -6h, 18 days without punches at -8h each
            Assert.Equal(new TimeSpan(0, 30, 0) - TimeSpan.FromHours(8 + 8 + 6 + 18 * 8), month.TimeDifference);

            // a month to come has no day passed yet, so nothing is missing
            var future = new MonthReport("7", DateTime.Today.Year + 1, 1, Contract(DateTime.Today.Year + 1), Leaves(), punches);
            Assert.True(future.Days.All(d => d.IsWeekEndDay || d.IsNotPassedYet));
            Assert.Equal(TimeSpan.Zero, future.TimeDifference);
        }

        [Fact]
        public void MonthReportReadsPunchesFromTheDatabase()
        {
            // Without a punch table, punches for employee 7 are read from the database. 5 March is
            // even, 6 March is +30min and 9 March is invalid.
            var month = new MonthReport("7", 2020, 3, Contract(), Leaves());
            Assert.Equal(new TimeSpan(0, 0, 0), month.Days[4].TimeDifference);
            Assert.Equal(new TimeSpan(0, 30, 0), month.Days[5].TimeDifference);
            Assert.False(month.Days[8].IsValid);
            // An employee ID that is not a plain number makes the constructor throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new MonthReport("7 or 1=1", 2020, 3, Contract(), Leaves()));
        }

        [Fact]
        public void YearReportSumsTheMonths()
        {
            var year = new YearReport("7", 2020);
            Assert.Equal(12, year.Months.Count);
            // 1 January is a day off, and its message ends with "Jour férié".
            Assert.True(year.Months[0].Days[0].IsDayOff);
            Assert.Equal("Jour férié\n", year.Months[0].Days[0].message.ToString().Substring(year.Months[0].Days[0].message.ToString().IndexOf("Jour")));
            var march = year.Months[2];
            // 2 and 3 March are days off with no difference. 5 March is +2h here, unlike the -6h
            // given by the empty punch table.
            Assert.True(march.Days[1].IsDayOff && march.Days[2].IsDayOff);
            Assert.Equal(TimeSpan.Zero, march.Days[1].TimeDifference);
            Assert.Equal(new TimeSpan(8, 0, 0), march.Days[3].SpecialRecuperation);
            Assert.Equal(new TimeSpan(2, 0, 0), march.Days[4].TimeDifference);
            Assert.Equal(year.Months.Aggregate(TimeSpan.Zero, (t, m) => t + m.TimeDifference), year.TimeDifference);
            // A report for the current year holds only the months up to the current one.
            Assert.Equal(DateTime.Today.Month, new YearReport("7", DateTime.Today.Year).Months.Count);
            Assert.Throws<ArgumentException>(() => new YearReport("x", 2020));
        }
    }
}

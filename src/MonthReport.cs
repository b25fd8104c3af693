/*
 * Builds an employee's time balance for one month: MonthReport walks each calendar day, creates a
 * DayReport, and sums the per-day differences between worked time and contracted time. For each
 * weekday already reached, it looks up the contract duration for that weekday and passes the day's
 * four clock punches to DayReport.EvaluateService. It then credits registered days off and writes
 * a long and a short text summary into the day's StringBuilders. Weekend days and days not yet
 * reached are listed but keep a zero difference. Punches are queried unless a WorkingDays table is
 * passed in, and the month total leaves out today's still-running day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;

namespace Melvinix  
{

    /// <summary>
    /// Days holds one DayReport per calendar day in order, index 0 being day 1; TimeDifference is
    /// the month's net balance once the constructor returns.
    /// </summary>
    public class MonthReport
    {
        public int Number = 0;
        public List<DayReport> Days = new List<DayReport>();

        /// <summary>
        /// The constructor does all the work; ContractTimeDataTable and RegisteredDaysOff must be
        /// non-null and carry the date-range columns read below, and a supplied WorkingDays table
        /// must have myday and horTime1 to horTime4 columns.
        /// </summary>
        public MonthReport(string employeeID, int year, int month, DataTable ContractTimeDataTable, DataTable RegisteredDaysOff, DataTable WorkingDays = null) 
        {
            Year = year;
            // Informations extraites de AlphaII
            SQL q = new SQL("AlphaII");
            // Punches are only fetched when the caller did not pass them, so a caller can hand in
            // a prebuilt table instead.
            if (WorkingDays == null)
            {
                long employeeNumber;
                // Parsing to a number first means a non-numeric employeeID throws before any query
                // text is built, and only the parsed value goes into the command.
                if (!long.TryParse(employeeID, NumberStyles.Integer, CultureInfo.InvariantCulture, out employeeNumber))
                {
                    throw new ArgumentException("L'identifiant de l'employé doit être numérique.", "employeeID");
                }
                q.CommandText = "SELECT horDay as myday, horTime1,horTime2,horTime3,horTime4 from horair where horIDsuGen=" + employeeNumber.ToString(CultureInfo.InvariantCulture) + " and horYear=" + year + " and horMonth=" + month + " order by horDay ";
                WorkingDays = q.GetDataTable();
            }
            
            // Compter les jours de contrat effectif
            // Pour l'année en cours on doit décompter les jours passés
            if (year == DateTime.Today.Year) 
            {
                // Le bon mois pour l'année en cours ?
                if (month == DateTime.Today.Month) 
                {
                    // Today counts as reached: if today is day 15 of this month, days 1 to 15 are
                    // evaluated and days 16 onward are marked not passed yet.
                    DaysToCount = DateTime.Today.Day;
                }
                else
                {
                    // Non: a later month has no day passed yet
                    DaysToCount = month > DateTime.Today.Month ? 0 : DateTime.DaysInMonth(year, month);
                }
            }
            else
            {
                // Non: a later year has no day passed yet
                DaysToCount = year > DateTime.Today.Year ? 0 : DateTime.DaysInMonth(year, month);
            }

            // Valider la durée de contrat de travail à effectuer sur chaque jour
            for (int j = 1; j <= DateTime.DaysInMonth(year, month); j++)
            {
                // Every day of the month gets a DayReport, weekends and future days included, so
                // Days ends with DaysInMonth entries.
                DayReport aDayReport = new DayReport();
                aDayReport.Number = j;

                // Analyse du jour
                DateTime searchedDate;
                // searchedDate is the day at midnight, so it compares exactly with the midnight
                // range bounds built from the contract and days-off rows.
                DateTime.TryParse(year + "/" + month + "/" + j, out searchedDate);
                DayOfWeek localDay = searchedDate.DayOfWeek;
                
                // Weekends are checked first, so a weekend day never gets a contract, punches or
                // days off, whether past or future.
                if (localDay == DayOfWeek.Saturday || localDay == DayOfWeek.Sunday)
                {
                    aDayReport.IsWeekEndDay = true;
                }
                else if (j > DaysToCount)
                {
                    aDayReport.IsNotPassedYet = true;
                }
                else
                {
                    // IsToday must be set before EvaluateService runs, since that method measures
                    // open intervals up to the current clock time only for today.
                    if (searchedDate == DateTime.Today) 
                    {
                        aDayReport.IsToday = true;
                    }

                    // DayOfWeek converts to 0 for Sunday through 6 for Saturday, and weekDay is
                    // compared as text, so a Monday contract row must hold 1.
                    Int32 searchedDay = Convert.ToInt32(localDay);
                    // Parcourir les dates de contrat
                    foreach(DataRow aDataRow in ContractTimeDataTable.Rows)
                    {
                        // Contract rows give an inclusive date range and a weekday; the first row
                        // covering the date with the same weekday wins, and its duration is in
                        // minutes, e.g. 480 gives 08:00:00. With no matching row ContractTime
                        // stays zero.
                        DateTime rowStart = new DateTime(Convert.ToInt32(aDataRow["yearD"]), Convert.ToInt32(aDataRow["monthD"]), Convert.ToInt32(aDataRow["dayD"]));
                        DateTime rowEnd = new DateTime(Convert.ToInt32(aDataRow["yearF"]), Convert.ToInt32(aDataRow["monthF"]), Convert.ToInt32(aDataRow["dayF"]));
                        // Si la date recherchée est dans la plage des dates des contrats, prendre le contrat
                        if (searchedDate.CompareTo(rowStart) >= 0 && searchedDate.CompareTo(rowEnd) <= 0 && aDataRow["weekDay"].ToString() == searchedDay.ToString()) 
                        {
                            aDayReport.ContractTime = TimeSpan.FromMinutes(Convert.ToInt32(aDataRow["duration"]));
                            break;
                        }
                    }
                    aDayReport.message.Append("Contrat : " + aDayReport.ContractTime.ToString() + "\n");
                #region Evaluation de la journée d'après les pointages
                // Exactly one punch row is needed; with none or several, the day counts as absent
                // and its difference is minus the contract.
                DataRow[] myday = WorkingDays.Select("myday=" + j.ToString());
                if (myday.GetLength(0) == 1)
                {
                    // Worked example: punches 08:00:00, 12:00:00, 12:45:00 and 17:00:00 give 8h15
                    // worked and a 45-minute break; with an 8-hour contract TimeDifference is +15
                    // minutes.
                    aDayReport.EvaluateService(myday[0]["horTime1"].ToString(), myday[0]["horTime2"].ToString(), myday[0]["horTime3"].ToString(), myday[0]["horTime4"].ToString());
                    if (aDayReport.IsValid)
                    {
                        aDayReport.TimeDifference = aDayReport.WorkingTime.Subtract(aDayReport.ContractTime);
                    }
                    else
                    {
                        // An invalid day, such as a past day with only an arrival punch, earns
                        // nothing, so the whole contract is owed.
                        aDayReport.TimeDifference = aDayReport.ContractTime.Negate();
                    }
                    // The short message lists punches separated by " - "; a missing arrival or
                    // departure shows ??:??:??, while a missing break start or end gets that
                    // placeholder only when its other half is present.
                    if (myday[0]["horTime1"].ToString().Length > 0)
                    {
                        aDayReport.message.Append("Arrivée : " + myday[0]["horTime1"].ToString() + "\n");
                        aDayReport.shortmessage.Append(myday[0]["horTime1"].ToString() + " - ");
                    }
                    else
                    {
                        aDayReport.message.Append("Arrivée : ?\n");
                        aDayReport.shortmessage.Append("??:??:?? - ");
                    }
                    if (myday[0]["horTime2"].ToString().Length > 0)
                    {
                        aDayReport.message.Append("Départ pause : " + myday[0]["horTime2"].ToString() + "\n");
                        aDayReport.shortmessage.Append(myday[0]["horTime2"].ToString() + " - ");
                    }
                    else if (myday[0]["horTime3"].ToString().Length > 0)
                    {
                        aDayReport.message.Append("Départ pause : ?\n");
                        aDayReport.shortmessage.Append("??:??:?? - ");
                    }

                    if (myday[0]["horTime3"].ToString().Length > 0)
                    {
                        aDayReport.message.Append("Retour pause : " + myday[0]["horTime3"].ToString() + "\n");
                        aDayReport.shortmessage.Append(myday[0]["horTime3"].ToString() + " - ");
                    }
                    else if (myday[0]["horTime2"].ToString().Length > 0)
                    {
                        aDayReport.message.Append("Retour pause : ?\n");
                        aDayReport.shortmessage.Append("??:??:?? - ");
                    }
                    
                    if (myday[0]["horTime4"].ToString().Length > 0)
                    {
                        aDayReport.message.Append("Départ : " + myday[0]["horTime4"].ToString() + "\n");
                        aDayReport.shortmessage.Append(myday[0]["horTime4"].ToString());
                    }
                    else
                    {
                        aDayReport.message.Append("Départ : ?\n");
                        aDayReport.shortmessage.Append("??:??:??\n");
                    }
                    if (aDayReport.IsValid)
                    {
                        aDayReport.message.Append("Prestation : " + aDayReport.WorkingTime.ToString() + "\n");
                        // For the example above the short message reads 08:00:00 - 12:00:00 -
                        // 12:45:00 - 17:00:00 (8h15min / p:45min); break hours appear only when
                        // non-zero.
                        aDayReport.shortmessage.Append(" (" + aDayReport.WorkingTime.Hours.ToString() + "h" + aDayReport.WorkingTime.Minutes.ToString() + "min");
                        if (aDayReport.BreakTime.CompareTo(TimeSpan.Zero) > 0)
                        {
                            aDayReport.message.Append("Pause : " + aDayReport.BreakTime.ToString() + "\n");
                            aDayReport.shortmessage.Append(" / p:");
                            if (aDayReport.BreakTime.Hours > 0)
                            {
                                aDayReport.shortmessage.Append(aDayReport.BreakTime.Hours.ToString() + "h");
                            }
                            aDayReport.shortmessage.Append(aDayReport.BreakTime.Minutes.ToString() + "min");
                        }
                        aDayReport.shortmessage.Append(")");
                    }
                }
                else
                {
                    // With no single punch row the day is owed in full, before any day off is
                    // credited below.
                    aDayReport.TimeDifference = aDayReport.ContractTime.Negate();
                }
                #endregion

                // Les congés et repos
                foreach(DataRow aDataRow in RegisteredDaysOff.Rows)
                {
                    // Every days-off row whose inclusive range covers the date is applied, not
                    // just the first, so one day can carry several entries; the five DayOff lists
                    // are filled in step and share the same index.
                    DateTime rowStart = new DateTime(Convert.ToInt32(aDataRow["conGesYearD"]), Convert.ToInt32(aDataRow["conGesMonthD"]), Convert.ToInt32(aDataRow["conGesDayD"]));
                    DateTime rowEnd = new DateTime(Convert.ToInt32(aDataRow["conGesYearF"]), Convert.ToInt32(aDataRow["conGesMonthF"]), Convert.ToInt32(aDataRow["conGesDayF"]));
                    // Si la date recherchée est dans la plage des dates des congés-repos, prendre le congé-repos
                    if (searchedDate.CompareTo(rowStart) >= 0 && searchedDate.CompareTo(rowEnd) <= 0) 
                    {
                        aDayReport.IsDayOff = true;

                        // An empty conGesDuree is stored as zero, which the crediting step below
                        // treats as a full-contract day off.
                        if (aDataRow["conGesDuree"].ToString().Length>0)
                        {
                            aDayReport.DayOffDuration.Add(TimeSpan.FromMinutes(Convert.ToInt32(aDataRow["conGesDuree"])));
                        }
                        else
                        {
                            aDayReport.DayOffDuration.Add(TimeSpan.Zero);
                        }
                        aDayReport.DayOffType.Add(aDataRow["cgsTypTexte"].ToString());
                        aDayReport.DayOffAbrev.Add(aDataRow["cgsTypAbrev"].ToString());
                        aDayReport.DayOffLogo.Add(aDataRow["cgsTypImage"].ToString());
                        if (aDataRow["conGesComm"].ToString().Length > 0)
                        {
                            aDayReport.DayOffComments.Add(aDataRow["conGesComm"].ToString());
                        }
                        else
                        {
                            aDayReport.DayOffComments.Add(String.Empty);
                        }
                    }
                }
                // Days off are only handled on evaluated weekdays, since this block sits inside
                // the branch for days already reached.
                if (aDayReport.IsDayOff)
                {
                    bool isFirst = false;
                    // Abbreviations go in parentheses only when punch text already exists; isFirst
                    // records that so the closing parenthesis matches.
                    if (aDayReport.shortmessage.Length > 0)
                    {
                        aDayReport.shortmessage.Append("(");
                        isFirst = true;
                    }
                    for (int i = 0; i < aDayReport.DayOffType.Count; i++)
                    {
                        aDayReport.message.Append(aDayReport.DayOffType[i]);
                        // The short message shows at most two abbreviations joined by a comma, and
                        // a third entry adds ...; later entries add nothing there, though all
                        // still appear in the long message.
                        if (i == 1)
                        {
                            aDayReport.shortmessage.Append(",");
                        }
                        if (i < 2)
                        {
                            aDayReport.shortmessage.Append(aDayReport.DayOffAbrev[i]);
                        }
                        if (i == 2)
                        {
                            aDayReport.shortmessage.Append("...");
                        }
                        // Sans durée, ou durée couvrant le contrat hors mission/autre raison/rectification : on compte le contrat
                        if (aDayReport.DayOffDuration[i] == TimeSpan.Zero ||
                            (aDayReport.DayOffDuration[i].CompareTo(aDayReport.ContractTime) >= 0 &&
                            aDayReport.DayOffType[i] != "Mission" && aDayReport.DayOffType[i] != "Autre raison" &&
                            aDayReport.DayOffType[i] != "Rectification par le chef de section"))
                        {
                            // Worked example with an 8-hour contract: a day with no punches starts
                            // at -8h and a zero-duration day off adds 8h back to 0, whereas a
                            // 3-hour entry of a type not excluded adds 3h, leaving -5h.
                            aDayReport.TimeDifference = aDayReport.TimeDifference.Add(aDayReport.ContractTime);
                            if (aDayReport.DayOffType[i] == "Récupération")
                            {
                                // Récupération time is also collected in SpecialRecuperation,
                                // which the month total subtracts again, so a recovery day lowers
                                // the month balance by what it credits to the day.
                                aDayReport.SpecialRecuperation = aDayReport.SpecialRecuperation.Add(aDayReport.ContractTime);
                            }
                        }
                        else
                        {
                            // Mission, Autre raison and Rectification entries with a duration are
                            // credited by that duration, even above the contract.
                            aDayReport.TimeDifference = aDayReport.TimeDifference.Add(aDayReport.DayOffDuration[i]);
                            if (aDayReport.DayOffType[i] == "Récupération")
                            {
                                aDayReport.SpecialRecuperation = aDayReport.SpecialRecuperation.Add(aDayReport.DayOffDuration[i]);
                            }
                            // Hours include whole days times 24, so a 26-hour entry prints 26h0min
                            // rather than 2h.
                            aDayReport.message.Append(" : " + ((aDayReport.DayOffDuration[i].Days * 24) + aDayReport.DayOffDuration[i].Hours).ToString() + "h");
                            aDayReport.message.Append(aDayReport.DayOffDuration[i].Minutes.ToString() + "min");
                        }
                        if (aDayReport.DayOffComments[i].Length > 0)
                        {
                            aDayReport.message.Append(" (" + aDayReport.DayOffComments[i] + ")");
                        }
                        aDayReport.message.Append("\n");
                    }
                    if (isFirst)
                    {
                        aDayReport.shortmessage.Append(")");
                    }
                }
                }
                // Temps dans le short message
                if (aDayReport.TimeDifference.CompareTo(TimeSpan.Zero) != 0)
                {
                    // Zero differences add nothing; otherwise a signed amount goes on a new line
                    // of the short message, e.g. -1h30min for an hour and a half owed.
                    TimeSpan displayTimeDifference = aDayReport.TimeDifference;
                    if (aDayReport.TimeDifference.CompareTo(TimeSpan.Zero) > 0)
                    {
                        aDayReport.shortmessage.Append("\n+");
                    }
                    else
                    {
                        aDayReport.shortmessage.Append("\n-");
                        displayTimeDifference = aDayReport.TimeDifference.Negate();
                    }
                    if (displayTimeDifference.Days > 0 || displayTimeDifference.Hours > 0) 
                    {
                        aDayReport.shortmessage.Append((displayTimeDifference.Days * 24 + displayTimeDifference.Hours).ToString() + "h");
                    }
                    aDayReport.shortmessage.Append(displayTimeDifference.Minutes.ToString() + "min");
                }

                // Ajouter le jour à la liste des jours
                Days.Add(aDayReport);
                // Today's difference stays on its DayReport but is left out of the month total.
                if (!aDayReport.IsToday)
                {
                    TimeDifference = TimeDifference.Add(aDayReport.TimeDifference);
                    if (aDayReport.SpecialRecuperation.CompareTo(TimeSpan.Zero) != 0)
                    {
                        // Worked example: a past recovery day with no punches and zero duration
                        // has a day difference of 0 and SpecialRecuperation of 8h, so the month
                        // total drops by 8h.
                        TimeDifference = TimeDifference.Subtract(aDayReport.SpecialRecuperation);
                    }
                }
            }
        }

        /// <summary>
        /// DaysToCount is the last day number treated as reached, from 0 to DaysInMonth.
        /// </summary>
        public int Year = 0;
        public int DaysToCount = 0;
        public TimeSpan TimeDifference = TimeSpan.Zero;
    }

    /// <summary>
    /// Holds one day's figures and text; MonthReport sets at most one of IsWeekEndDay,
    /// IsNotPassedYet and IsToday, and the DayOff lists are parallel, one element per matching
    /// days-off row.
    /// </summary>
    public class DayReport
    {
        public int Number = 0;
        public TimeSpan WorkingTime = TimeSpan.Zero;
        public TimeSpan ContractTime = TimeSpan.Zero;
        public TimeSpan BreakTime = TimeSpan.Zero;
        public TimeSpan TimeDifference = TimeSpan.Zero;

        /// <summary>
        /// Clics holds the four punches in order: arrival, break start, break end and departure,
        /// with unused slots left at zero.
        /// </summary>
        public TimeSpan[] Clics = new TimeSpan[4];
        /// <summary>
        /// IsValid starts true, so days that never reach EvaluateService, such as weekends, still
        /// read as valid.
        /// </summary>
        public bool IsValid = true;
        public bool IsWithoutPause = false;
        public bool IsWeekEndDay = false;
        public bool IsNotPassedYet = false;
        public bool IsDayOff = false;
        public bool IsToday = false;
        public StringBuilder message = new StringBuilder("");
        public StringBuilder shortmessage = new StringBuilder("");

        public List<String> DayOffType = new List<string>();
        public List<String> DayOffAbrev = new List<string>();
        public List<String> DayOffLogo = new List<string>();
        public List<String> DayOffComments = new List<string>();
        public List<TimeSpan> DayOffDuration = new List<TimeSpan>();

        public TimeSpan SpecialRecuperation = TimeSpan.Zero;

        // Evaluation de la journée d'après les pointages
        public void EvaluateService(string time1, string time2, string time3, string time4)
        {
            for (int i = 0; i < 4; i++)
            {
                Clics[i] = TimeSpan.Zero;
            }
            TimeSpan clic1 = TimeSpan.Zero;
            TimeSpan clic2 = TimeSpan.Zero;
            TimeSpan clic3 = TimeSpan.Zero;
            TimeSpan clic4 = TimeSpan.Zero;

            TimeSpan diff1 = TimeSpan.Zero;
            TimeSpan diff2 = TimeSpan.Zero;

            TimeSpan nowTime;
            // Now is formatted as a time of day and parsed back, giving the time since midnight
            // used for intervals still open today.
            TimeSpan.TryParse(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), out nowTime);

            // Vide avait la valeur zéro
            if (time1.Length > 0)
            {
                // A string that fails to parse leaves its punch at zero, since TimeSpan.TryParse
                // outputs TimeSpan.Zero on failure.
                TimeSpan.TryParse(time1, out clic1);
                Clics[0] = clic1;
                // Pause ou pas
                if (time2.Length > 0 && time3.Length > 0)
                {
                    TimeSpan.TryParse(time2, out clic2);
                    TimeSpan.TryParse(time3, out clic3);
                    Clics[1] = clic2;
                    Clics[2] = clic3;
                    // With both break punches, work is arrival to break start plus break end to
                    // departure; today, with no departure yet, the second interval runs to now.
                    diff1 = clic2.Subtract(clic1);
                    BreakTime = clic3.Subtract(clic2);
                    if (time4.Length > 0)
                    {
                        TimeSpan.TryParse(time4, out clic4);
                        Clics[3] = clic4;
                        diff2 = clic4.Subtract(clic3);
                    }
                    else if (IsToday)
                    {
                        diff2 = nowTime.Subtract(clic3);
                        Clics[3] = nowTime;
                    }
                }
                else if (time4.Length > 0)
                {
                    // With arrival and departure but no break punches, a past day counts the whole
                    // interval and sets IsWithoutPause, while today sets BreakTime to the time
                    // since the departure punch.
                    TimeSpan.TryParse(time4, out clic4);
                    Clics[3] = clic4;
                    diff1 = clic4.Subtract(clic1);
                    if (IsToday)
                    {
                        BreakTime = nowTime.Subtract(clic4);
                    }
                    else
                    {
                        IsWithoutPause = true;
                    }
                }
                else if (IsToday)
                {
                    // An arrival alone counts time up to now for today; an arrival alone on
                    // another day makes the day invalid.
                    diff1 = nowTime.Subtract(clic1);
                }
                else
                {
                    IsValid = false;
                }
            }
            else
            {
                IsValid = false;
            }
            
            // diff2 stays zero unless both break punches exist, so in the other cases WorkingTime
            // is a single interval, and on an invalid day it is zero.
            WorkingTime = diff1.Add(diff2);
        }
    }
}

/*
 * Holds fixed tile catalogues and builds yearly reports for one employee. Tiles returns a new
 * sorted map of tiles for a group. YearReport loads the employee's contract rows and the year's
 * leave and closure rows once, then hands both tables to a MonthReport for each month counted,
 * summing their time differences.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Melvinix
{
	public static class Structures
	{
        /// <summary>
        /// A new map is built per call; a group without a case returns it empty. The keys 1 to 4
        /// and 10 to 13 come back in ascending order.
        /// </summary>
        public static SortedDictionary<int, Tile> Tiles(TileGroup tileGroup)
        {
            SortedDictionary<int, Tile> tiles = new SortedDictionary<int, Tile>();
            switch (tileGroup)
            {
                case TileGroup.Cabinets :
                    tiles.Add(1, new Tile(){ Name = "verhaeren", Label = "Cabinet Emile Verhaeren", Color = "rouge"});
                    tiles.Add(2, new Tile(){ Name = "ghelderode", Label = "Cabinet Michel de Ghelderode", Color = "brun"});
                    tiles.Add(3, new Tile(){ Name = "elskamp", Label = "Cabinet Max Elskamp et Henry van de Velde", Color = "vert"});
                    tiles.Add(4, new Tile(){ Name = "rolin", Label = "Cabinet Dominique Rolin", Color = "bleu"});
                    break;
                case TileGroup.Numerisations :
                    // Only tiles in this group carry an srNumID.
                    tiles.Add(10, new Tile(){ Name = "campagne-peps-2", Label = "Projet PEP's : numérisation - deuxième campagne", Color = "bleu",
                        srNumID = "2"});
                    tiles.Add(11, new Tile(){ Name = "auteurs-domaine-public", Label = "Projet PEP's : numérisation d'auteurs libres de droits", Color = "vert",
                        srNumID = "1" });
                    tiles.Add(12, new Tile(){ Name = "projet-africa", Label = "Projet AUF : numérisation d'auteurs d'Afrique Centrale", Color = "brun",
                        srNumID = "7" });
                    tiles.Add(13, new Tile(){ Name = "bibliographie-jean-exemple", Label = "Bibliographie en ligne de Jean Exemple", Color = "bleu",
                        srNumID = "8" });
                    break;
            }
            return tiles;
        }
	}

    public class YearReport
    {
        public int Number = 0;
        public List<MonthReport> Months = new List<MonthReport>();
        /// <summary>
        /// 12 unless the report is for the current year.
        /// </summary>
        public int MonthsToCount= 12;
        public TimeSpan TimeDifference = TimeSpan.Zero;
        public YearReport(string employeeID, int year)
        {
            this.Number = year;
            long employeeNumber;
            // A numeric id is rewritten from its parsed value; anything else becomes the literal
            // NULL in the query text.
            string employeeSql = long.TryParse(employeeID, out employeeNumber) ? employeeNumber.ToString() : "NULL";
            SQL Sql = new SQL("AlphaII");
            // Zero date parts are replaced in SQL: a zero start year becomes 2009, and a zero
            // start month or day becomes 1. A zero end part takes the server's current year, month
            // or day, so an open contract runs to today.
            Sql.CommandText = "select suQuo.suQuoContractDuration as duration,suQuo.suQuoWeekDay as weekDay, case when suQuo.suQuoYearD=0 then 2009 else suQuo.suQuoYearD end as yearD, case when suQuo.suQuoMonthD=0 then 1 else suQuo.suQuoMonthD end as monthD, case when suQuo.suQuoDayD=0 then 1 else suQuo.suQuoDayD end as dayD, case when suQuo.suQuoYearF=0 then YEAR(SYSDATETIME()) else suQuo.suQuoYearF  end as yearF, case when suQuo.suQuoMonthF=0 then MONTH(SYSDATETIME()) else suQuo.suQuoMonthF end as monthF, case when suQuo.suQuoDayF=0 then DAY(SYSDATETIME()) else suQuo.suQuoDayF end as dayF from suQuo where suQuo.suQuoIDsuGen=" + employeeSql;
            DataTable dtQuo = Sql.GetDataTable();
            // Leave rows of any type but 3 that start or end in the year come first (classement
            // 1). Closure days of the year, typed 3, follow (classement 2). Each closure row gives
            // its single date as both start and end.
            Sql.CommandText = @"SELECT 1 as classement,conGesYearD,conGesMonthD,conGesDayD,conGesYearF,conGesMonthF,conGesDayF,conGesDuree,conGesComm,cgsTypTexte,cgsTypImage,cgsTypAbrev FROM conGes inner join cgsTyp on conges.conGesType=cgsTyp.cgsTypID where congesType<>3 and conGesIDsuGen=" + employeeSql + @" and (conGesYearD=" + year.ToString() + @" or conGesYearF=" + year.ToString() + @") union select 2 as classement,cgsOffYear,cgsOffMonth,cgsOffDay, cgsOffYear,cgsOffMonth,cgsOffDay,0,null,cgsTypTexte,cgsTypImage,cgsTypAbrev from cgsOff, cgsTyp where cgsOffYear=" + year.ToString() + @" and cgsTypID=3 order by classement";
            DataTable dtClo = Sql.GetDataTable();
            this.MonthsToCount = 12;
            // For the current year, months after the present one are skipped, so a report run in
            // March covers 1 to 3.
            if (year == DateTime.Today.Year)
                this.MonthsToCount = DateTime.Today.Month;
            for (int i = 1; i <= this.MonthsToCount; i++)
            {
                // Both tables are shared by every month; each MonthReport gets the raw employeeID
                // and null as its last argument.
                MonthReport month = new MonthReport(employeeID, year, i, dtQuo, dtClo, null);
                month.Number = i;
                Months.Add(month);
                // The yearly difference is the sum of the counted months' differences.
                TimeDifference = TimeDifference.Add(month.TimeDifference);
            }
        }
    }

}

/*
 * Lists every calendar day from a start date to an end date, both included, as rows of a DataTable
 * with separate Year, Month and Day columns, all filled by the constructor.
 */
using System;
using System.Data;

namespace Melvinix  
{
    public class GetDatesRange
    {
        public DataTable datesRange = new DataTable();

        public GetDatesRange(DateTime startDate, DateTime endDate)
        {

            // When endDate is before startDate, the table stays empty with no columns; equal dates
            // give their one day.
            if (endDate >= startDate)
            {
                datesRange.Columns.Add("Year");
                datesRange.Columns.Add("Month");
                datesRange.Columns.Add("Day");

                DateTime aDate = startDate;
                do
                {
                    DataRow aDateRow = datesRange.NewRow();
                    aDateRow["Year"] = aDate.Year;
                    aDateRow["Month"] = aDate.Month;
                    aDateRow["Day"] = aDate.Day;
                    datesRange.Rows.Add(aDateRow);
                    // AddDays rolls over month and year ends, so a range continues at day 1 of the
                    // next month.
                    aDate = aDate.AddDays(1);
                } 
                while (aDate <= endDate);
            }
        }
    }  }

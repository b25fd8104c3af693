/*
 * Static helpers used across the application: French date phrases, a yyyymmdd date key,
 * password-based AES string encryption, a text search whose criteria come from a query string, SQL
 * text builders for reference tables, a plain-text newsletter body, and the replay of database
 * writes to a remote listener. For search, SplitToDictionary parses the query into criteria
 * through AddCriterion, and ListFiles or FindOccurencesInString then count matches for the checked
 * criteria only. Database work goes through the SQL class, whose DoDIU passes each write to
 * SynchronizeDataBases on a background thread. LinkedFilesList merges file legends from the
 * database with folder listings, and Mail sends its message from its constructor.
 */
#pragma warning disable 1591

using System.Globalization;

namespace Melvinix
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Security.Cryptography;
    using System.Net.Mail;
    using System.Net;
    using System.Xml;
    using System.Data;
    using System.Data.SqlClient;
    using System.Windows.Controls;
    using System.Windows;
    using System.Collections.Generic;
    using System.Windows.Input;
    public static class ExtensionsMethods
    {

        /// <summary>
        /// Chooses the French preposition that GetFullTextDate puts before whichever part comes
        /// first; Normal and Unknown add none.
        /// </summary>
        public enum SituationDate
        {
            Normal,
            Beginning,
            End,
            Precise,
            Unknown
        }
    
        /// <summary>
        /// SITUATION DATE
        /// Helper that transforms day, month, year fields of a document record to their corresponding list of names
        /// </summary>
        /// <param name="situationDate">Determines special cases of "ToFullTextDate"</param>
        public static string GetFullTextDate(string day = "", string month = "", string year = "", SituationDate situationDate = SituationDate.Normal)
        {
            // The fr-BE culture is built with user overrides off, so month names are the culture's
            // own lower-case French names whatever the machine's settings are.
            CultureInfo ci = new CultureInfo("fr-BE", false);
            StringBuilder txt = new StringBuilder("");
            int monthInt = 0;
            // An empty or "0" day is skipped. The preposition goes with the day, so when a day is
            // present the month gets none; for example day "1", month "3", year "2020" with
            // Beginning gives "du 1er mars 2020".
            if (day.Length > 0 && day != "0")
            {
                switch (situationDate)
                {
                    case SituationDate.Beginning:
                        txt.Append("du ");
                        break;
                    case SituationDate.End:
                        txt.Append("au ");
                        break;
                    case SituationDate.Precise:
                        txt.Append("le ");
                        break;
                }
                txt.Append(day);

                // Only day 1 gets the ordinal suffix, because French writes the first of the month
                // as "1er".
                if (day == "1") { txt.Append("er"); }
                txt.Append(" ");
            }
            if (month.Length > 0 && month!="0")
            {
                // A month that does not parse as an integer is dropped silently, while
                // GetMonthName throws for integers outside 1 to 13.
                if (int.TryParse(month,out monthInt))
                {
                    // A preposition is added here only when no day was written, that is, when the
                    // month starts the phrase.
                    if (txt.Length == 0)
                    {
                        // Before a month starting with a vowel, "de" is elided to "d'"; month "4"
                        // with Beginning and no day gives "d'avril", and "10" gives "d'octobre".
                        if (situationDate == SituationDate.Beginning && (ci.DateTimeFormat.GetMonthName(monthInt).Substring(0, 1) == "a" || ci.DateTimeFormat.GetMonthName(monthInt).Substring(0, 1) == "o"))
                        {
                            txt.Append("d'");
                        }
                        else
                        {
                            switch (situationDate)
                            {
                                case SituationDate.Beginning:
                                    txt.Append("de ");
                                    break;
                                case SituationDate.End:
                                    txt.Append("à ");
                                    break;
                                case SituationDate.Precise:
                                    txt.Append("en ");
                                    break;
                            }
                        }
                    }
                    txt.Append(ci.DateTimeFormat.GetMonthName(monthInt)  + " ");
                }
            }
            if(year.Length>0 && year!="0") { txt.Append(year); }
            // Trim removes the trailing space left when the year is absent; if every part is empty
            // or "0", the result is an empty string.
            return txt.ToString().Trim();
        }

        /// <summary>
        /// Convert DateTime to a string of 8 digits (yyyymmdd) required for some features
        /// </summary>
        public static string ToEightDigitsInversedDateString(this DateTime dt)
        {
            // Month and day are zero-padded by hand and the year is written as it is, so 5 March
            // 2021 gives "20210305", which sorts the same way as the dates.
            StringBuilder txt = new StringBuilder("");
            txt.Append(dt.Year.ToString());
            if (dt.Month < 10)
            {
                txt.Append("0");
            }
            txt.Append(dt.Month.ToString());
            if (dt.Day < 10)
            {
                txt.Append("0");
            }
            txt.Append(dt.Day.ToString());
            return txt.ToString();
        }

        /// <summary>
        /// Selects the direction AesWrite runs in; both directions write through a CryptoStream
        /// into a memory buffer.
        /// </summary>
        public enum Crypting
        {
            Encrypt,
            Decrypt
        }
        /// <summary>
        /// Runs the whole input through an AES encryptor or decryptor built from the given key and
        /// IV, using the default Aes mode and padding, and returns the bytes collected in the
        /// memory stream.
        /// </summary>
        public static byte[] AesWrite(Crypting cryptingway, byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            Aes alg = Aes.Create();
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = null;
            if (cryptingway == Crypting.Encrypt)
            {
                cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
            }
            else
            {
                cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
            }
            cs.Write(cipherData, 0, cipherData.Length);

            // Closing the CryptoStream flushes the final padded block, so the buffer must be read
            // only after Close. When decrypting, a wrong key or damaged input usually shows up
            // here as a padding exception.
            cs.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Encrypt a plain text
        /// </summary>
        /// <param name="clearText">string to be encrypted</param>
        /// <param name="Password">key</param>
        /// <param name="forUrl">If True, URL Escape encodes result (* => %2A)</param>
        public static string Encrypt(this string clearText, string Password, bool forUrl = false)
        {
            // The text is encoded as UTF-16, and Decrypt decodes with the same encoding; any other
            // encoding would garble the result.
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            var salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Key and IV both come from one PasswordDeriveBytes instance: the first GetBytes(32)
            // gives a 256-bit key and the next 16 bytes the IV. Decrypt makes the same calls in
            // the same order with the same salt bytes, and that is what makes the two match.
            var pdb = new PasswordDeriveBytes(Password, salt);
            byte[] encryptedData = AesWrite(Crypting.Encrypt, clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));
            string cipherText = Convert.ToBase64String(encryptedData);
            // Base64 can contain '+', '/' and '=', which EscapeDataString percent-encodes so the
            // text can be placed in a URL.
            if (forUrl)
            {
                return Uri.EscapeDataString(cipherText);
            }
            else
            {
                return cipherText;
            }
        }

        /// <summary>
        /// Decrypt an encrypted string
        /// </summary>
        /// <param name="cipherText">string to be decrypted</param>
        /// <param name="Password">key (must be the same than used in Encrypt)</param>
        /// <param name="fromUrl">If True, unescape string (%2A => *). Useful if string was encrypted with forUrl=True.</param>
        public static string Decrypt(this string cipherText, string Password, bool fromUrl = false)
        {
            byte[] cipherBytes = null;
            // fromUrl must match how the text was produced; input that is not valid Base64 after
            // unescaping makes FromBase64String throw a FormatException.
            if (fromUrl)
            {
                cipherBytes = Convert.FromBase64String(Uri.UnescapeDataString(cipherText));
            }
            else
            {
                cipherBytes = Convert.FromBase64String(cipherText);
            }
            var salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Same salt bytes and the same derivation order as in Encrypt, so the same password
            // yields the same key and IV.
            var pdb = new PasswordDeriveBytes(Password, salt);
            byte[] decryptedData = AesWrite(Crypting.Decrypt, cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));
            string clearText = Encoding.Unicode.GetString(decryptedData);
            return clearText;
        }


        // Search Module Tools
        public static Dictionary<string, Dictionary<string, int>> ListFiles(this string FolderPath, string FileExtension, Dictionary<string, bool> ListCriteria)
        { 
            // Keys are full file paths, and a file is kept only when its criteria match at least
            // once in total.
            Dictionary<string,Dictionary<string,int>> FilesAndOccurences = new Dictionary<string, Dictionary<string,int>>();
            // Searches every subfolder; each matching file is read whole as text before it is
            // searched.
            foreach (string file in Directory.EnumerateFiles(FolderPath, "*."+FileExtension, SearchOption.AllDirectories))
            {
                using (StreamReader sr = File.OpenText(file))
                {
                    string s = sr.ReadToEnd();
                    Dictionary<string, int> iterperfile = FindOccurencesInString(s, ListCriteria);
                    // Counts are summed over all checked criteria, so a file with zero matches for
                    // every criterion is left out.
                    if (iterperfile.Values.Sum() > 0) { FilesAndOccurences.Add(file, iterperfile); }
                }
            }
            
            return FilesAndOccurences;
        }

        
        /// <summary>
        /// Returns a count for each checked criterion, keyed by the criterion as given; unchecked
        /// criteria are absent, and checked ones with no match appear with 0.
        /// </summary>
        public static Dictionary<string, int> FindOccurencesInString(this string StringToBeSearched, Dictionary<string, bool> ListCriteria)
        {
            Dictionary<string, int> OccurencesPerCriterion = new Dictionary<string, int>();
            // Lower-casing the text and each criterion makes the match case-insensitive; accents
            // in the text itself are kept.
            StringToBeSearched = StringToBeSearched.ToLower();
            foreach (KeyValuePair<string,bool> kvp in ListCriteria.Where(c=>c.Value))
            {
                int resultinfile=0;
                // The criterion is lowered like the text, and matched as plain text.
                string criterionStriped=Regex.Escape(kvp.Key.ToLower().StripRichString());
                string criterionSource = Regex.Escape(kvp.Key.ToLower());
                // When stripping accents changes the criterion, the pattern becomes an
                // alternation, so "été" searches "(été|ete)" and finds both spellings in the text.
                if (criterionStriped != criterionSource) { criterionSource = "(" + criterionSource + "|" + criterionStriped + ")"; }
                MatchCollection mc = Regex.Matches(StringToBeSearched,criterionSource);
                foreach (Match m in mc)
                {
                 
                    // A match counts only at the start of the text or after a space, apostrophe or
                    // newline, so "art" counts in "l'art" but not in "part". The end of the word
                    // is not checked, so "art" also counts in "artiste".
                    if (m.Index==0 || StringToBeSearched[m.Index-1] == ' ' || StringToBeSearched[m.Index-1] == '\'' || StringToBeSearched[m.Index-1] == '\n')
                    {
                        resultinfile++;
                    }
                }
                OccurencesPerCriterion.Add(kvp.Key,resultinfile);
            }
            return OccurencesPerCriterion;
        }
        /// <summary>
        /// Removes all accents and returns an unicode striped string
        /// </summary>
        /// <param name="RichString">string to be processed</param>
        public static string StripRichString(this string RichString)
        {
            // FormD splits an accented letter into a base letter plus combining marks
            // (NonSpacingMark), which are dropped, so "Ça été" becomes "Ca ete". Letters with no
            // decomposition, such as "œ", pass unchanged.
            var normalizedString = RichString.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();
            for (int i = 0; i < normalizedString.Length; i++)
            {
                char c = normalizedString[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    stringBuilder.Append(c);
            }
            normalizedString = stringBuilder.ToString();
            return normalizedString;
        }
      
        /// <summary>
        /// Adds a criterion only once; a later duplicate keeps the first entry's state. A new
        /// criterion starts unchecked if it is one of the listed French small words (compared
        /// case-sensitively) or if three are already checked, so "a b c d" leaves a, b and c
        /// checked and d unchecked.
        /// </summary>
        public static void AddCriterion(this Dictionary<string, bool> ListCriteria, string Criterion)
        {
            List<string> ListOfUnwantedCriteria = new List<string>();
            ListOfUnwantedCriteria.Add("et");
            ListOfUnwantedCriteria.Add("les");
            ListOfUnwantedCriteria.Add("le");
            ListOfUnwantedCriteria.Add("la");
            ListOfUnwantedCriteria.Add("de");
            bool CriterionIsChecked = true;
            if (!ListCriteria.ContainsKey(Criterion))
            {
                if (ListOfUnwantedCriteria.Contains(Criterion) || ListCriteria.Where(c => c.Value).Count() >= 3)
                {
                    CriterionIsChecked = false;
                }
                ListCriteria.Add(Criterion, CriterionIsChecked);
            }
        }
        
        public static Dictionary<string, bool> SplitToDictionary(this string plainTextCriterion)
        {
            Dictionary<string, bool> ListCriteria = new Dictionary<string, bool>();
            // Quoted phrases are taken out first, one pair per pass, and only the text left over
            // is split into words.
            while (plainTextCriterion.IndexOf('\"') > -1)
            {
                int start = plainTextCriterion.IndexOf('\"');
                int end = plainTextCriterion.IndexOf('\"', start + 1);
                // A quote left open runs to the end of the text.
                if (end < 0) { plainTextCriterion += "\""; end = plainTextCriterion.Length - 1; }
                string unittext = plainTextCriterion.Substring(start + 1, end - start-1);
                // Only inside quotes is "*" turned into "%"; unquoted words keep their asterisks.
                unittext = unittext.Replace("*", "%");
                AddCriterion(ListCriteria, unittext);
                // The phrase and its quotes are cut out without adding a space, so a"b"c leaves
                // "ac" as one word.
                plainTextCriterion = plainTextCriterion.Substring(0, start) + plainTextCriterion.Substring(end + 1);
                plainTextCriterion = plainTextCriterion.Trim();

            }
            // Splitting on single spaces yields empty entries for repeated spaces, which the
            // length check below skips.
            var criteria = plainTextCriterion.Split(' ');
            foreach (string unitcriterion in criteria)
            {
                if (unitcriterion.Length > 0) { AddCriterion(ListCriteria, unitcriterion);}
            }
            return ListCriteria;
        }
        /// <summary>
        /// Calculate the number of occurences of the foreignkey in the xdCle table
        /// </summary>
        /// <param name="values">xdCle[xdCleIDrefTable], xdCle[xdCleRefTable]</param>
        public static int GetRecordsNumberFromConverter(object[] values)
        {
            // values[0] must be a boxed int; this cast runs before the try block, so a wrong type
            // throws to the caller.
            SQL sqlInstance = new SQL();
            int foreignkey = (int)values[0];
            string dbtablerefname = values[1] as string;
            int counter = 0;
            
            try
            {
                // Finds each table that has a zone pointing at the reference table, along with the
                // name of the column that holds the key.
                sqlInstance.CommandText = "select dbtableName, dbzoneCrossName from dbTable inner join dbZone on dbTable.dbTableID=dbZone.dbZoneIDdbTable and dbZoneTableName=@refTable";
                sqlInstance.StoredProcedureParameters = new SqlParameter[] { new SqlParameter("@refTable", dbtablerefname ?? "") };

                foreach (DataRow r in sqlInstance.GetDataTable().Rows)
                {
                    string dbtablename = r["dbtableName"].ToString();
                    string dbzonecrossname = r["dbzoneCrossName"].ToString();
                    // With no cross-column name, the column defaults to table name + "ID" +
                    // reference table, so table "xdCle" referencing "spNom" uses "xdCleIDspNom".
                    if (dbzonecrossname.Length == 0)
                    {
                        dbzonecrossname = dbtablename + "ID" + dbtablerefname;
                    }
                    // The same SQL instance is reused; the outer loop reads rows already loaded
                    // into a DataTable, so replacing the command text here does not disturb it.
                    sqlInstance.CommandText = "select * from " + dbtablename + " where " + dbzonecrossname + "=" + foreignkey.ToString();
                    counter += sqlInstance.GetDataTable().Rows.Count;
                }
            }
            catch (Exception) { }
            
            return counter;
        }
        /// <summary>
        /// Fills one DataSet table per zone row, named after dbZoneTableName. Each select is built
        /// without join arguments, and two rows with the same table name load into the same
        /// DataTable.
        /// </summary>
        public static DataSet GetDataSetOfNonEditableDataTables(DataRow[] DataTablesInfosDataRows)
        {
            DataSet AllLinkedRecords = new DataSet();
            SQL SqlInstance = new SQL("AlphaII");
            
            foreach (DataRow dbzone in DataTablesInfosDataRows)
            {
                    SqlDataAdapter daReferenceTable = new SqlDataAdapter();
                    StringBuilder dbzonecommand = ExtensionsMethods.GetSelectCommandForReferenceDataTables(dbzone);
                    daReferenceTable.SelectCommand = new SqlCommand(dbzonecommand.ToString(), SqlInstance.Connection);
                    daReferenceTable.Fill(AllLinkedRecords, dbzone["dbZoneTableName"].ToString());
            }
            return AllLinkedRecords;
        }

        /// <summary>
        /// Builds a select distinct for a reference table: the ID, the creator column for editable
        /// zones, the name columns, a computed Visuel display column for some tables, and extra
        /// columns. Editable zones add an inner join on the cross table filtered on
        /// idfield=recordid, so those arguments must be supplied for editable rows.
        /// </summary>
        public static StringBuilder GetSelectCommandForReferenceDataTables(DataRow dbzone, string idfield=null, string crosszone=null, string crosstablename=null, string recordid=null)
        {
            StringBuilder sb = new StringBuilder("");
            sb.Append("select distinct " + dbzone["dbZoneTableName"].ToString() + "ID");
            if (dbzone["dbZoneBoolIsEditable"].ToString() == "1") { sb.Append(", " + dbzone["dbZoneTableName"].ToString() + "IDsuGenCreator"); }
            sb.Append("," + dbzone["dbZoneName"].ToString());
            if (dbzone["dbZoneTableName"].ToString() == "pgVil")
            {
                sb.Append(",pgVilNomFr + ' (' + pgPayPfx + ')' as Visuel,pgVilIDpgPay,pgPayPfx");
            }
            if (dbzone["dbZoneName2"].ToString().Length > 0)
            {
                // Visuel joins the two name columns with ", ", so names "Martin" and "Anne" give
                // "Martin, Anne", with table-specific suffixes added below.
                sb.Append("," + dbzone["dbZoneName2"].ToString() + "," + dbzone["dbZoneName"].ToString() + "+ ', ' + " + dbzone["dbZoneName2"].ToString());
                if (dbzone["dbZoneTableName"].ToString() == "spNom") {sb.Append(" + ' (' + pgPayPfx + ':' + spNom.spNomDateNaissance + '-' + spNom.spNomDateDeces +  ')'"); }
                if (dbzone["dbZoneTableName"].ToString() == "exPos") { sb.Append(" + ' (' + expTypTexte +  ')'"); }
                sb.Append(" as Visuel");
                if (dbzone["dbZoneTableName"].ToString() == "spNom") { sb.Append(",spNomIDpgPay,spNomDateNaissance,spNomDateDeces"); }
                if (dbzone["dbZoneTableName"].ToString() == "exPos") { sb.Append(",exPosLieu"); }
            }
            if (dbzone["dbZoneSupZonesInSelect"].ToString().Length > 0) { sb.Append("," + dbzone["dbZoneSupZonesInSelect"].ToString()); }
            
            // The order column is added only if its name is not already in the select text,
            // because SQL Server requires ORDER BY items to appear in a select distinct list. This
            // is a substring test, so a longer column containing the name also counts as present.
            if (dbzone["dbZoneOrderInComboBox"].ToString().Length > 0 && !sb.ToString().Contains(dbzone["dbZoneOrderInComboBox"].ToString())) { sb.Append("," + dbzone["dbZoneOrderInComboBox"].ToString()); }
            
            sb.Append(" from " + dbzone["dbZoneTableName"].ToString());
            if (dbzone["dbZoneBoolIsEditable"].ToString() == "1")
            {
                sb.Append(" inner join " + crosstablename +
                    " on " + dbzone["dbZoneTableName"].ToString() + "." + dbzone["dbZoneTableName"].ToString() + "ID=" + crosstablename + ".");
                sb.Append(crosszone);
                sb.Append(" and " + idfield + "=" + recordid);
                if(dbzone["dbZoneTableName"].ToString()=="sdCle"){ sb.Append(" and xdCle.xdCleRefTable='sdCle'"); }
            }
            // spNom gets its pgPay join plus a UNION with the rows linked through xdCle to
            // recordid. The second select lists its columns explicitly and must stay aligned in
            // number and order with what the first part builds for spNom, and the ORDER BY below
            // applies to the whole union.
            if(dbzone["dbZoneTableName"].ToString()=="spNom"){sb.Append(" inner join pgPay on spNom.spNomIDpgPay=pgPay.pgPayID" +
                            " union" + 
                            " select distinct spNomID,spNomIDsuGenCreator, spNomNomFamille,spNomPrenoms,"+ 
                            " spNom.spNomNomFamille + ', ' + spNom.spNomPrenoms"+
                            " + ' (' + pgPayPfx + ':' + spNom.spNomDateNaissance + '-' + spNom.spNomDateDeces + ')' as Visuel," + 
                            " spNomIDpgPay,spNomDateNaissance,spNomDateDeces" +
                            " from spNom" +
                            " inner join xdCle on spNom.spNomID=xdCle.xdCleIDrefTable and xdCle.xdCleRefTable='spNom' " + 
                            " and xdCleIDsdDpt=" + recordid + " inner join pgPay on spNom.spNomIDpgPay=pgPay.pgPayID"); }
            if (dbzone["dbZoneTableName"].ToString() == "exPos")
            { sb.Append(" inner join expTyp on exPos.exPosLieu=expTyp.expTypID"); }
            if (dbzone["dbZoneTableName"].ToString() == "pgVil")
            { sb.Append(" inner join pgPay on pgVil.pgVilIDpgPay=pgPay.pgPayID"); }
            // Only pgLng and pgPay rows are filtered on their Deprecated flag; other tables return
            // all rows.
            if (dbzone["dbZoneTableName"].ToString() == "pgLng" || dbzone["dbZoneTableName"].ToString() == "pgPay")
            { sb.Append(" where " + dbzone["dbZoneTableName"].ToString() + "Deprecated=0 "); }
            // Sorts by the order column when one is set, then by the name columns, so entries with
            // the same order value fall alphabetical.
            sb.Append(" order by "); 
            if (dbzone["dbZoneOrderInComboBox"].ToString().Length > 0)
            {
                sb.Append(dbzone["dbZoneOrderInComboBox"].ToString() + "," + dbzone["dbZoneName"].ToString());
            }
            else { sb.Append(dbzone["dbZoneName"].ToString()); }
            if (dbzone["dbZoneName2"].ToString().Length > 0)
            {
                sb.Append("," + dbzone["dbZoneName2"].ToString());
            }
            return sb;
        }
        /// <summary>
        /// Builds a plain-text newsletter body: a link line, then one title, summary and link block
        /// per news item assigned to the newsletter, newest first by year, month, day and ID. The
        /// unsubscribe line keeps the literal token _pseudoIDtoReplace for the caller to substitute
        /// per recipient.
        /// </summary>
        public static string GetPlainTextNewsletter(string nwltrID)
        {
            StringBuilder mailtext = new StringBuilder("");
            mailtext.Append("Version HTML en ligne : http://www.archives.example/newsletters/" + nwltrID + "/enligne\n\n");
            SQL sql = new SQL("AlphaII");
            sql.CommandText = "select acTusID,acTusTitre,acTusBref,acTusAnnee,acTusMois,acTusJour,acTusIDacTca from acTus where ActusIDnwLtrToSend=@nwltrID" +
            " order by acTusAnnee desc,acTusMois desc,acTusJour desc,acTusID desc";
            sql.StoredProcedureParameters = new SqlParameter[] { new SqlParameter("@nwltrID", nwltrID ?? "") };
            DataTable dtNews = sql.GetDataTable();
            foreach (DataRow r in dtNews.Rows)
            {
                mailtext.Append(r["acTusTitre"].ToString() + " : \n" + r["acTusBref"].ToString() +
               " (http://www.archives.example/actualites/" + r["acTusID"].ToString() + ")\n\n");
            }
            mailtext.Append("\nNe plus recevoir cette newsletter : http://www.archives.example/newsletter.aspx?unfollow=_pseudoIDtoReplace\n");
            return mailtext.ToString();
        }
        public static Visibility ToVisibility(this bool checkboxState)
        {
            // Convert checkbox boolean into help button visibility
            Visibility VisibilityState = Visibility.Collapsed;
            // false gives Collapsed, so the control takes no layout space, unlike Hidden.
            if (checkboxState) { VisibilityState = Visibility.Visible; }
            return VisibilityState;
        }
        /// <summary>
        /// Posts a SQL statement to the synchronization listener and shows a message box whenever
        /// the outcome is not "ok". With SyncActivated false, nothing is sent and nothing is shown.
        /// </summary>
        public static void SynchronizeDataBases(string SqlCommand, bool SyncActivated=true)
        {
            Dictionary<string, string> WsResponse = new Dictionary<string, string>();
            if (!SyncActivated)
            {
                WsResponse.Add("status", "ok");
            }
            else
            {
                string SyncronizationUri = "http://ict.archives.example/api/synchrolistener.aspx";
                // The local listener is used only on that development machine and only when the
                // application is not network deployed.
                if (Environment.MachineName == "DEVPC" && !System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                { SyncronizationUri = "http://localhost:2000/api/synchrolistener.aspx"; }
                System.Collections.Specialized.NameValueCollection WsPostData = new System.Collections.Specialized.NameValueCollection();
                WsPostData["password"] = "<sync-password>".Encrypt("<sync-key>");
                // The statement travels in the "equation" field with '<' and '>' replaced by
                // tokens, so the posted value contains no angle brackets.
                WsPostData["equation"] = SqlCommand.Replace("<", "_#ia#_").Replace(">", "_#sa#_");
                using (WebClient client = new WebClient())
                {   
                    try
                    {
                        // The reply must be XML with a status element under the root, plus error
                        // and equation elements when the status is not "ok". A missing node throws
                        // and is handled by the catch below like a network failure.
                        byte[] response = client.UploadValues(SyncronizationUri, "POST", WsPostData);
                        string decodedResponse = System.Text.Encoding.UTF8.GetString(response);
                        System.Xml.XmlDocument responseXml = new XmlDocument();
                        responseXml.LoadXml(decodedResponse);
                        System.Xml.XmlElement root = responseXml.DocumentElement;
                        string SyncResult = root.SelectSingleNode("status").InnerText;
                        WsResponse.Add("status", SyncResult);
                        if (SyncResult != "ok")
                        {
                            WsResponse.Add("error", root.SelectSingleNode("error").InnerText);
                            WsResponse.Add("equation", root.SelectSingleNode("equation").InnerText); 
                        }
                    }

                    catch (Exception exp)
                    {
                        // The indexer is used instead of Add because "status" may already be set
                        // when a later step throws; Add would then fail on a duplicate key.
                        WsResponse["status"] = "error";
                        WsResponse["error"] = exp.Message;
                        WsResponse["equation"] = SqlCommand;
                    }
                }
            }
            // Every non-ok path has set "error" and "equation", so both can be read here without a
            // check.
            if (WsResponse["status"] != "ok") {
                string suppInfo = "Erreur de synchronisation. Contactez votre administrateur.";
                // The connection hint depends on the error text containing "nom distant"; the
                // check is case-sensitive and depends on the language of the message.
                if (WsResponse["error"].Contains("nom distant"))
                {
                    suppInfo += Environment.NewLine + "Attention : vous avez peut-être un problème de connexion internet. Si ce problème persiste, vous pouvez désactiver la synchronisation dans les paramètres de doxApp.";
                }
                suppInfo += Environment.NewLine+Environment.NewLine+"Message technique : " + WsResponse["error"]+Environment.NewLine+"("+WsResponse["equation"]+").";
                // The message box appears on whatever thread called this method; when the call
                // comes from SQL.DoDIU, that is the background thread it starts.
                MessageBox.Show(suppInfo);
            }

        }
    }

    /// <summary>
    /// The constructor fills the list with the files found in the "public" and "private" folders
    /// for a cote, takes legends and the show flag from the database, and moves the file marked to
    /// show to the front.
    /// </summary>
    public class LinkedFilesList : List<LinkedFile>
    {
        /// <param name="cote">The cote of the refTable</param>
        /// <param name="folderByCote">may differ from xdcote</param>
        public LinkedFilesList(string cote, string folderByCote)
        {
            // Step 1 : get the list of linked files in the database and find out whether it's a friendly-url folder
            SQL sql = new SQL();
            string urlFolder = "";
            // Property 63's value becomes urlFolder and is passed to DispatchFile as
            // legendeunique, where it overrides every file's legend; property 70's value goes into
            // YouTubeLink.
            sql.CommandText = "select xdPrpvaleur,xdPrpIdPgPrp from xdPrp inner join sdDpt on xdprp.xdPrpIdsddpt=sddptid where sddptCote=@cote and xdPrpIdPgPrp in (63,70)";
            sql.StoredProcedureParameters = new SqlParameter[] { new SqlParameter("@cote", cote ?? "") };
            DataTable dtpr = sql.GetDataTable();
            if (dtpr.Rows.Count > 0)
            {
                DataRow[] drurlfolder = dtpr.Select("xdPrpIdPgPrp=63");
                if (drurlfolder.Length > 0)
                {
                    urlFolder = drurlfolder[0]["xdprpvaleur"].ToString();
                }
                DataRow[] dryoutube = dtpr.Select("xdPrpIdPgPrp=70");
                if (dryoutube.Length > 0)
                {
                    YouTubeLink = dryoutube[0]["xdprpvaleur"].ToString();
                }
            }
            
            // FOR XML PATH returns one lfinfo element per file under an lfinfos root. File names
            // are lower-cased so the lower-cased lookup in DispatchFile matches them.
            sql.CommandText = "select lfInf.lfInfAffiche as 'boofAffiche',lower(lfInf.lfInfFichier) as 'fichier', lfInf.lfInfLegende as 'legende' from lfInf where lfInf.lfInfCote=@cote for xml path('lfinfo'),type,root('lfinfos')";
            sql.StoredProcedureParameters = new SqlParameter[] { new SqlParameter("@cote", cote ?? "") };
            XmlDocument dbfilelist = sql.GetXmlDocument();

            string[] authorizations = { "public", "private" };
            
            // Each pass adds one key to FoldersExist, so it ends with at most the two
            // authorization keys.
            foreach (string folder in authorizations)
            {
                // Step 2 : get the file html from the website
                if (Environment.MachineName == "DBSERVER" || System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                {
                    try
                    {
                        XmlDocument siteFileList = new XmlDocument();
                        siteFileList.Load("http://www.archives.example/admin/linkedfiles.aspx?authorization=" + folder + "&cote=" + folderByCote);
                        FoldersExist.Add(folder, Convert.ToBoolean(siteFileList.DocumentElement.Attributes["FolderExists"].Value));
                        foreach (XmlNode siteFile in siteFileList.DocumentElement.ChildNodes)
                        {
                            DispatchFile(siteFile.SelectSingleNode("name").InnerText, folder, dbfilelist, cote,folderByCote,urlFolder);
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Otherwise the folder is read straight from disk, under a base path chosen by
                    // machine name.
                    string webPath = "";
                    if (Environment.MachineName == "DEVPC")
                    {
                        webPath = "C:\\Users\\dev\\Documents\\doxapp\\Combell\\" + folder + "\\";
                    }
                    else
                    {
                        webPath = "E:\\inetpub\\archives.example\\ressources\\" + folder + "\\";
                    }
                    DirectoryInfo di = new DirectoryInfo(webPath+folderByCote);
                    FoldersExist.Add(folder, di.Exists);
                    if (di.Exists)
                    {
                        foreach (FileInfo linkedfile in di.GetFiles())
                        {
                            DispatchFile(linkedfile.Name, folder, dbfilelist, cote,folderByCote,urlFolder);
                        }
                    }
                }
            }
            // Find returns the first file flagged to show; it moves to index 0 and the others keep
            // their order.
            LinkedFile fileToShow = Find(lf=>lf.isFileToShow);
            if(fileToShow!=null){ Remove(fileToShow); Insert(0, fileToShow); }
        }
        /// <summary>
        /// Field initializers run before the constructor body, so these fields are ready even
        /// though they are declared after the constructor.
        /// </summary>
        public Dictionary<string, bool> FoldersExist = new Dictionary<string, bool>();
        public string YouTubeLink = string.Empty;
         
        /// <summary>
        /// Creates one LinkedFile, derives its type from the extension, and looks up its legend and
        /// show flag in the database XML by lower-cased name.
        /// </summary>
        public void DispatchFile(string fileName, string emplacement, XmlDocument xmlfiles, string cote, string folderByCote, string legendeunique)
        {
            LinkedFile file = new LinkedFile();
            file.authorization = emplacement;
            file.name = fileName;
            file.cote = cote;
            file.legende = "";
            file.folderByCote = folderByCote;
            FileInfo fi = new FileInfo(fileName);
            file.fileDispatching = new FileDispatching(fi.Extension.Replace(".", "").ToLower());
            // XPath 1.0 string literals cannot escape quotes, so the literal is wrapped in double
            // quotes when the name contains an apostrophe and in single quotes otherwise.
            string fileLiteral = fileName.ToLower().Contains("'") ? "\"" + fileName.ToLower() + "\"" : "'" + fileName.ToLower() + "'";
            if (xmlfiles.HasChildNodes && xmlfiles.DocumentElement.SelectSingleNode("lfinfo[./fichier=" + fileLiteral + "]") != null)
            {
                file.legende = xmlfiles.DocumentElement.SelectSingleNode("lfinfo[./fichier=" + fileLiteral + "]/legende").InnerText;
                // Several files may carry the flag; the constructor moves only the first one to
                // the front.
                if (xmlfiles.DocumentElement.SelectSingleNode("lfinfo[./fichier=" + fileLiteral + "]/boofAffiche").InnerText == "1")
                {
                    file.isFileToShow = true;
                }
            }
            // A non-empty legendeunique always replaces the legend taken from the database.
            if (legendeunique.Length > 0) { file.legende = legendeunique; }
            Add(file);
        }
    }
    public class LinkedFile
    {
        public string name { get; set; }
        public string cote { get; set; }
        public string folderByCote { get; set; }
        public FileDispatching fileDispatching { get; set; }
        public string authorization { get; set; }
        public string legende { get; set; }
        public bool isFileToShow { get; set; }
    }
    /// <summary>
    /// Maps a lower-case extension without the dot to a FileType; an extension that matches no test
    /// keeps default(FileType).
    /// </summary>
    public class FileDispatching
    {
        public FileType fileType;
        public string fileExtension;
        public FileDispatching(string extension)
        {
            fileExtension = extension;
            if (fileExtension == "jpg" || fileExtension == "jpeg" || fileExtension == "png" || fileExtension=="gif")
            {
                fileType = FileType.image;
            }
            // StartsWith covers variants such as "doc"/"docx" and "htm"/"html".
            if (fileExtension == "pdf" || fileExtension.StartsWith("doc") || fileExtension.StartsWith("htm") || fileExtension=="txt" || fileExtension=="rtf" )
            {
                fileType = FileType.document;
            }
            if (fileExtension == "mp3")
            {
                fileType = FileType.media;
            }
        }
    }
    /// <summary>
    /// This class automatically sends the mail when instantiated
    /// </summary>
    public class Mail
    {
        public List<Exception> Errors = new List<Exception>();
        public List<string> Sent = new List<string>();
        /// <summary>
        /// Sending happens inside the constructor. An exception from Send reaches the caller after
        /// the message has been disposed.
        /// </summary>
        public Mail(SmtpClient client, MailAddress recipient, string fromString, Encoding encoding, string subject, string htmlbody = null, string plaintext = null)
        {
            MailAddress from = new MailAddress(fromString);


            MailMessage message = new MailMessage();
            message.From = from;
            message.BodyEncoding = encoding;
            // HTML and plain text go in as alternate views, HTML first; with both null, the
            // message has no body.
            if (htmlbody != null)
            {
                AlternateView htmlView = AlternateView.CreateAlternateViewFromString(htmlbody, encoding, "text/html");
                message.AlternateViews.Add(htmlView);
            }
            if (plaintext != null)
            {
                AlternateView plainTextView = AlternateView.CreateAlternateViewFromString(plaintext, encoding, "text/plain");
                message.AlternateViews.Add(plainTextView);
            }
            message.Subject = subject;
            message.SubjectEncoding = encoding;
            message.To.Add(recipient);
            try { client.Send(message); }
            finally { message.Dispose(); }



        }
    }
}
#pragma warning restore 1591

/*
 * Builds the opening of an RTF document as a string in its constructor: font table, colour table,
 * a stylesheet of seven paragraph styles, a footer chosen by cas, and an info group. The public
 * arrays expose the style strings: styleNormal for the first entry, styles for the six heading
 * entries, and num_chap as a zeroed counter per style.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Melvinix.Rtf
{
	public class intro
	{
		public String[] styles = new string[] { };
		public String styleNormal = "";
		public int[] num_chap = new int[] { };
		public String rtf = "";
		public StringBuilder rtfSequence=new StringBuilder("");
		public intro(string chemin, string cas)
		{ 
			this.rtfSequence.Append(@"\rtf\ansi\deff0");
			this.rtfSequence.Append(@"{\fonttbl{\f0\froman Times New Roman;}{\f1\fdecor Symbol;}" +
			@"{\f2\fswiss Helv;}}");
			this.rtfSequence.Append(@"{\colortbl;\red0\green0\blue0;\red0\green0\blue255;\red0\green255\blue255;\red0\green255\blue0;" +
			@"\red255\green0\blue255;\red255\green0\blue0;\red255\green255\blue0;\red255\green255\blue255;}");
			Dictionary<String, String> Properties = new Dictionary<string, string>();
			// Style numbers follow the order entries are read back from the dictionary; VALBERIO
			// is meant to be the first, as \s1.
			Properties.Add("VALBERIO", @"\fs24\qj\fi500");
			Properties.Add("AMLT1", @"\fs28\ul\b\sb400\sa200");
			Properties.Add("AMLT2", @"\fs26\ul\b\sb200\sa100");
			Properties.Add("AMLT3", @"\fs24\ul\b\sb200\sa100");
			Properties.Add("AMLT4", @"\fs22\i\b\sb200\sa100");
			Properties.Add("AMLT5", @"\fs20\i\sb200\sa100");
			Properties.Add("AMLT6", @"\fs20\sb200\sa100");
			
			this.rtfSequence.Append(@"{\stylesheet");
			// num_chap has one slot per style (seven); styles has one fewer, as heading k is
			// stored at index k-1.
			this.num_chap = new int[Properties.Count];
			this.styles = new string[Properties.Count-1];
			int i = 0; // minus first element : VALBERIO
			foreach (KeyValuePair<String,String> property in Properties)
			{
				i++;
				this.num_chap[i - 1] = 0;
                // Styles are numbered \s1 to \s7 in the order the loop visits them.
                this.rtfSequence.Append(@"{\s" + i.ToString() + @" ");
                this.rtfSequence.Append(property.Value + @" ");
				if (i > 1)
				{
					this.styles[i - 2] = property.Value;
                    // Every style after the first is based on \s1 and followed by \s1.
                    this.rtfSequence.Append(@"\sbasedon1\snext1 ");
				}
				else // VALBERIO
					this.styleNormal= property.Value;
                this.rtfSequence.Append(property.Key + ";}");
			}
			this.rtfSequence.Append(@"}");
			if (cas == "aspasia")
			{
				// The bottom margin becomes 2000 twips. The footer draws a line, the text block,
				// and then the page number on a right tab at 9356 twips.
				this.rtfSequence.Append(@"\margb2000{\footer\pard\qj\plain\f0{\*\do\dobxcolumn\dobypara\dodhgt\dpline\dpxsize9356\dplinesolid\dplinew10}");
				this.rtfSequence.Append(@"\fs16\par Extrait d'{\b Aspasia} (une base de données de l'histoire ");
                this.rtfSequence.Append(@"des spectacles belges francophones)\par ");
                this.rtfSequence.Append(@"{\b www.archives.example/aspasia}\par\par ");
                this.rtfSequence.Append(@"{\b Institut Exemple (Maison Exemple)}\tqr\tx9356\tab\chpgn\par}");
			}
			else
				this.rtfSequence.Append(@"{\footer\pard\qr\plain\f0\chpgn\par}");
			this.rtfSequence.Append(@"{\info{\author VALBERIO}{\version1}{\edmins0}{\nofpages1}{\nofwords0}{\nofchars0}{\vern8351}}");
			this.rtf = rtfSequence.ToString();
		}
	}    
}

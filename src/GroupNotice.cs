/*
 * Builds the output for one notice by walking export groups 1 to 9 in order and writing the fields
 * of each group as one paragraph. For each group the constructor emits, field by field, a group
 * separator, the field itself and, optionally, a linked block field, and marks every node it
 * writes as done so that no node is written twice. paragraphNotEmpty and lastField carry state
 * between these calls, and a break ends each group that wrote something; for xls, ExcelCellsArray
 * gets one string per field instead.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using iTextSharp.text;
namespace Melvinix
{
    public class GroupNotice : GlobalNotice
    {
        /// <summary>
        /// Becomes true once a field is written in the current group; it gates the group separator
        /// and the closing break, and is reset after each group.
        /// </summary>
        public bool paragraphNotEmpty;
        public List<String> ExcelCellsArray;
        // The field written last in the current paragraph, whose end the group separator follows.
        XmlNode lastField;
        public GroupNotice(XmlDocument xmlnotice, FormatNotice format, XmlNamespaceManager ns)
        {
            //Initialisation
            this.format = format;
            // The done marker is set to 0 only on direct children of the root element.
            XmlAttribute done;
            foreach (XmlNode field in xmlnotice.DocumentElement.ChildNodes)
            {
                done = xmlnotice.CreateAttribute("done");
                done.Value = "0";
                field.Attributes.Append(done);
            }
            switch (format)
            {
                case FormatNotice.html:
                    innerHtml = new StringBuilder("");
                    break;
                case FormatNotice.rtf:
                    innerRtf = new StringBuilder("");
                    break;
                case FormatNotice.pdf:
                    innerPdf = new Phrase();
                    break;
                case FormatNotice.xls:
                    ExcelCellsArray = new List<string>();
                    break;
            }
            //boucle sur toutes les proprités de la notice pour chaque groupe
            for (int i = 1; i < 10; i++)
            {
                foreach (XmlNode item in xmlnotice.SelectNodes("aml:notice/child::node()[./@exportGroup='" + i.ToString() + "']", ns))
                {
                    // A node already written as another field's block partner is skipped here. A
                    // grouped node must carry exportGroupSeparator and exportBlockSeparator, and
                    // also exportblock when its block separator is non-empty, because these values
                    // are read with no null check.
                    if (item.Attributes["done"].Value != "1")
                    {
                        if (item.Attributes["exportGroupSeparator"].Value != "" && this.format != FormatNotice.xls)
                        {
                            addGroupSeparator(item.Attributes["exportGroupSeparator"].Value, item);
                        }
                        addField(item, ns);
                        item.Attributes["done"].Value = "1";
                        // The sibling named by exportblock is written right after this field only
                        // if it has text, and is then marked done so that its own group skips it.
                        if (item.Attributes["exportBlockSeparator"].Value != "" && this.format != FormatNotice.xls)
                        {
                            if (addBlockSeparator(item.Attributes["exportBlockSeparator"].Value, xmlnotice.SelectSingleNode("aml:notice/aml:" + item.Attributes["exportblock"].Value, ns)))
                            {
                                addField(xmlnotice.SelectSingleNode("aml:notice/aml:" + item.Attributes["exportblock"].Value, ns), ns);
                                xmlnotice.SelectSingleNode("aml:notice/aml:" + item.Attributes["exportblock"].Value, ns).Attributes["done"].Value = "1";
                            }
                        }
                    }
                }
                if (paragraphNotEmpty)
                {
                    addBreak();
                    paragraphNotEmpty = false;
                }
            }
        }
        /// <summary>
        /// Writes a separator only between fields: never before the first field of a group and
        /// never for a field with no text.
        /// </summary>
        public bool addGroupSeparator(String separator, XmlNode actualNode)
        {
            if (paragraphNotEmpty && NodeExists(actualNode, null))
            {
                // Stops a doubled full stop. For example, a field ending "Paris." followed by a
                // field with separator ". " gives a single " " separator. Replace strips every dot
                // in the separator, not just the first one.
                if (lastField.InnerText.EndsWith(".") && separator.StartsWith("."))
                {
                    addText(separator.Replace(".", ""), Styles.normal);
                }
                else
                {
                    addText(separator, Styles.normal);
                }
                return true;
            }
            return false;
        }
        public bool addBlockSeparator(String separator, XmlNode blockFriend)
        {
            if (NodeExists(blockFriend, null))
            {
                addText(separator, Styles.normal);
                return true;
            }
            return false;
        }
        /// <summary>
        /// For xls, an empty node still produces an entry, so every grouped node gets one cell in
        /// ExcelCellsArray.
        /// </summary>
        public bool addField(XmlNode node, XmlNamespaceManager ns)
        {
            if (NodeExists(node, null) || format == FormatNotice.xls)
            {
                paragraphNotEmpty = true;
                lastField = node;
                XmlFragmentToNotice xmlFTN = new XmlFragmentToNotice(node, format, ns, "");
                switch (format)
                {
                    case FormatNotice.pdf:
                        innerPdf.Add(xmlFTN.innerPdf);
                        break;
                    case FormatNotice.rtf:
                        innerRtf.Append(xmlFTN.innerRtf);
                        break;
                    case FormatNotice.html:
                        innerHtml.Append(xmlFTN.innerHtml);
                        break;
                    case FormatNotice.xls:
                        ExcelCellsArray.Add(xmlFTN.ExcelCell.ToString());
                        break;
                }
                return true;
            }
            return false;
        }
    }
}

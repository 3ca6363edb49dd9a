/*
 * Reads a whitespace-separated config file into a tree of ParsedSection objects. GetParsedFile
 * opens the file and calls ParseSection, which recurses. A line that starts with the first
 * reserved word opens a nested section, named by the line's second word. That section is parsed
 * with the remaining reserved words and runs until a line starting with "End" plus the word. Every
 * other line becomes an element with a name and two or three parameters. The reader, current line
 * and row live in static fields that every call shares, and error messages report the row.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ModuleLibrary
{
    public static class ConfigFileParser
    {
        static StreamReader sr;
        /// <summary>
        /// Counts lines read, minus one. GetParsedFile resets it to -1, so it is 0 after the first
        /// line and reported rows are zero-based.
        /// </summary>
        static int row = -1;
        static string line;
        static string[] splitedLine;
        static char[] delimiters = { '\t', ' ' };

        /// <summary>
        /// Cuts the line at its first '#'. Quoting is only handled later, so a '#' inside quotes
        /// also starts a comment.
        /// </summary>
        private static void RemoveCommentsAndTrim()
        {
            if (line.Contains("#"))
            {

                line = line.Remove(line.IndexOf('#'));
                line.Trim();
            }
        }

        /// <summary>
        /// Builds the name dictionaries from the ordered lists once a section is complete. A
        /// repeated element name throws. A repeated nested section name also throws, from
        /// SortedDictionary.Add, and GetParsedFile wraps that message too.
        /// </summary>
        private static ParsedSection FillDictionaries(ParsedSection parSection)
        {
            for (int i = 0; i < parSection.ElementList.Count; i++)
            {
                if (!parSection.ElementDict.ContainsKey(parSection.ElementList[i].ElementName))
                {
                    parSection.ElementDict.Add(parSection.ElementList[i].ElementName, parSection.ElementList[i].ElementParams);
                }
                else
                {
                    throw new Exception("Element name duplicity");
                }
            }
            for (int i = 0; i < parSection.SectionList.Count; i++)
            {
                parSection.SectionDict.Add(parSection.SectionList[i].SectionName, parSection.SectionList[i]);
            }
            return parSection;
        }

        /// <summary>
        /// Reads lines, filling parSection with elements and nested sections, until a line starts
        /// with exitWord. exitWord is null only at the top level, where end of file is the normal
        /// finish; in a nested section, end of file throws.
        /// </summary>
        private static ParsedSection ParseSection(List<string> reservedWordsList, ParsedSection parSection, string exitWord)
        {
            while ((line = sr.ReadLine()) != null)
            {
                row++;

                RemoveCommentsAndTrim();

                bool longWord = false;
                List<string> wordList = new List<string>();
                List<char> charList = new List<char>();

                // The loop only emits a word at a separator, so the appended newline flushes the
                // last word through the '\n' case.
                line += '\n';
                foreach (char symbol in line)
                {
                    switch (symbol)
                    {
                        // An opening quote starts a quoted word; a closing quote adds the word and
                        // ends quoted mode.
                        case '"':
                            // For Key "a b" 7 this gives the words Key, a b and 7. An empty pair
                            // "" adds no word. An unclosed quote runs to the end of the line,
                            // where '\n' still flushes the word.
                            if (longWord)
                            {
                                if (charList.Count > 0)
                                {
                                    wordList.Add(new String(charList.ToArray()));
                                    charList.Clear();
                                }
                                longWord = false;
                            }
                            else
                            {
                                longWord = !longWord;
                            }
                            break;
                        case '\n':
                            if (charList.Count > 0)
                            {
                                wordList.Add(new String(charList.ToArray()));
                                charList.Clear();
                            }
                            break;
                        case '\t':
                        case ' ':
                            if (longWord)
                            {
                                charList.Add(symbol);
                            }
                            else
                            {
                                if (charList.Count > 0)
                                {
                                    wordList.Add(new String(charList.ToArray()));
                                    charList.Clear();
                                }
                            }
                            break;
                        default:
                            charList.Add(symbol);
                            break;
                    }
                }

                // Blank and comment-only lines are skipped.
                if (wordList.Count == 0)
                {
                    continue;
                }

                splitedLine = wordList.ToArray();

                // With the reserved words Family and Device, "Family Lamps" opens a section parsed
                // with only Device reserved, and that section must end with "EndFamily". The line
                // must have exactly two words.
                if (reservedWordsList.Count > 0 && splitedLine[0] == reservedWordsList[0])
                {
                    if (splitedLine.Length == 2)
                    {
                        List<string> paramList = new List<string>();

                        string newExitWord = "End" + reservedWordsList[0];

                        parSection.SectionList.Add(ParseSection(reservedWordsList.GetRange(1, reservedWordsList.Count - 1), new ParsedSection(splitedLine[1], paramList), newExitWord));
                    }
                    else
                    {
                        throw new Exception("Exactly two strings expected");
                    }
                }
                else
                {
                    // Only the first word is compared, so "EndFamily" followed by more words still
                    // closes the section.
                    if (splitedLine[0] == exitWord)
                    {
                        return FillDictionaries(parSection);
                    }
                    else
                    {
                        List<string> paramList = new List<string>(splitedLine);
                        paramList.RemoveAt(0);

                        // The name has already been removed, so a line needs three or four words
                        // in all, e.g. "Red 3 1" or "Red 3 1 cfg".
                        if ((paramList.Count < 2) || (paramList.Count > 3))
                        {
                            throw new Exception("Element have to has two or three parameters");
                        }

                        parSection.ElementList.Add(new ParsedElement(splitedLine[0], paramList));
                    }
                }
            }
            if (exitWord != null)
            {
                throw new Exception("Unexpected end of file");
            }
            return FillDictionaries(parSection);
        }

        /// <summary>
        /// Resets row, applies the reserved words in order with one per nesting level, and names
        /// the root section InputFile. Parse errors are rethrown with the row of the last line
        /// read, and using closes the file even when parsing throws. A missing file throws from the
        /// StreamReader constructor, outside the try, so that error is not wrapped.
        /// </summary>
        public static ParsedSection GetParsedFile(string fileName, string[] reservedWordsArr)
        {
            row = -1;
            using (sr = new StreamReader(fileName))
            {
                List<string> reservedWordsList = new List<string>(reservedWordsArr);
                try
                {
                    List<string> paramList = new List<string>();
                    return ParseSection(reservedWordsList, new ParsedSection("InputFile", paramList), null);
                }
                catch (Exception e)
                {
                    throw new Exception("<ConfigFileParser> " + e.Message + ": (row=" + row + ")!");
                }
            }
        }
    }
}

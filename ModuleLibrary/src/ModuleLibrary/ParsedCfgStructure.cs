/*
 * Holds the parse tree. Each section keeps its nested sections and elements twice: as ordered
 * lists, which the parser appends to, and as sorted dictionaries keyed by name, which the parser
 * fills once the section ends. Both constructors accept only names matching ^\w+$ (letters, digits
 * or underscores) and throw otherwise.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace ModuleLibrary
{
    public class ParsedSection
    {
        static readonly Regex REGEX_ALPHANUM = new Regex(@"^\w+$");

        public readonly string SectionName;
        public readonly List<string> SectionParams;

        /// <summary>
        /// Stays empty until FillDictionaries runs at the end of the section.
        /// </summary>
        public SortedDictionary<string, ParsedSection> SectionDict = new SortedDictionary<string, ParsedSection>();
        public List<ParsedSection> SectionList;

        public SortedDictionary<string, List<string>> ElementDict = new SortedDictionary<string, List<string>>();
        public List<ParsedElement> ElementList;

        public ParsedSection(string name, List<string> parameters)
        {
            if (REGEX_ALPHANUM.IsMatch(name))
            {
                SectionName = name;
                SectionParams = parameters;

                SectionList = new List<ParsedSection>();
                ElementList = new List<ParsedElement>();
            }
            else
            {
                throw new Exception("Section name is not alphanumeric");
            }
        }
    }

    public class ParsedElement
    {
        static readonly Regex REGEX_ALPHANUM = new Regex(@"^\w+$");

        /// <summary>
        /// The name is the first word of its line, and the parameters are the remaining words.
        /// </summary>
        public readonly string ElementName;
        public List<string> ElementParams;

        public ParsedElement(string name, List<string> parameters)
        {
            if (REGEX_ALPHANUM.IsMatch(name))
            {
                ElementName = name;
                ElementParams = parameters;
            }
            else
            {
                throw new Exception("Element name is not alphanumeric");
            }

        }
    }
}

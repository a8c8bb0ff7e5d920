/*
 * Holds one row of a five-column CSV, parses it from a line and writes it back with CSV quoting.
 */
using System.Collections.Generic;
using System.Text;
using SolbeTec.Core.Utils;

namespace DnDMaker
{
   class CSVEntry
    {
       public string Name;
       public string EnglishVersion;
       public string Translation;
       public string Restrictions;
       public string Description; 
   

        public bool ParseFromString(string line)
        {
            var builder = new StringBuilder();
            IList<string> separate = Language.Separate(line, builder);
            // A line that does not split into exactly five fields is rejected before any field is
            // assigned, so earlier values stay.
            if (separate.Count != 5)
            {
                return false;
            }
            Name = separate[0];
            // Trim strips every leading and trailing quote character, so "Hello" becomes Hello;
            // Name is kept exactly as split.
            EnglishVersion = separate[1].Trim('\"');
            Translation = separate[2].Trim('\"');
            Restrictions = separate[3].Trim('\"');
            Description = separate[4].Trim('\"');
            return true;
        }

       /// <summary>
       /// The English text and translation are quoted, with inner quotes doubled; the other
       /// fields are quoted only when they hold a comma or a quote.
       /// </summary>
       public override string ToString()
       {
           return string.Format("{0},\"{1}\",\"{2}\",{3},{4}", Name, 
               EnglishVersion.Replace("\"", "\"\""),
               Translation.Replace("\"", "\"\""),
               Quote(Restrictions), Quote(Description));
       }

       /// <summary>
       /// Quotes only when needed and doubles inner quotes: a,b becomes "a,b" and say "hi" becomes
       /// "say ""hi"""; null passes through and prints as empty.
       /// </summary>
       private static string Quote(string _field)
       {
           return _field != null && (_field.Contains(",") || _field.Contains("\"")) ? "\"" + _field.Replace("\"", "\"\"") + "\"" : _field;
       }
    }

}

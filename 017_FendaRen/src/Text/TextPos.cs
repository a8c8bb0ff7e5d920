namespace FendaRen.Text
{
    public struct TextPos
    {
        public int Line;
        public int Column;

        public TextPos(int _line, int _col)
        {
            Line = _line;
            Column = _col;
        }

        /// <summary>
        /// Parses the "line:column" form that ToString produces, for example "12:4". Split always
        /// returns at least one element, so input without a colon fails at vals[1].
        /// </summary>
        public TextPos(string _value)
        {
            string[] vals = _value.Split(new char[] { ':' });
            if (vals.Length == 0)
            {
                Line = 0;
                Column = 0;
            }
            else
            {
                Line = int.Parse(vals[0]);
                Column = int.Parse(vals[1]);
            }
        }

        public override string ToString()
        {
            return Line.ToString() + ":" + Column.ToString();
        }
    }
}

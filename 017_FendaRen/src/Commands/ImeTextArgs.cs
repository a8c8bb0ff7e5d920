/*
 * Arguments for inserting IME text: the segment text, a start and a length.
 */
using System;

namespace FendaRen.Commands
{
    public sealed class ImeTextArgs
    {
        public String Segment { get; set; }

        public int Start { get; set; }

        public int Length { get; set; }
    }
}

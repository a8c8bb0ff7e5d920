namespace FendaRen.Text
{
    //
    // Summary:
    //     Represents a contiguous interval of positions in a buffer.
    public struct Span
    {
        // Store as sequential index values 
        private int _start;
        /// <summary>
        /// Any values are accepted; nothing checks that start or length is non-negative.
        /// </summary>
        private int _length;

        //
        // Summary:
        //     Position of the first element in the span.
        //
        // Returns:
        //     Start position.
        public int Start { get => _start; }

        //
        // Summary:
        //     Length of the span.
        //
        // Returns:
        //     Length of the span. 0 indicates an empty span. The maximum length of a span is
        //     the maximum integer value.
        public int Length { get => _length; }

        //
        // Summary:
        //     Position one past the last element in the span.
        //
        // Returns:
        //     Span.Start + Span.Length
        public int End { get => _start + _length; }

        //
        // Summary:
        //     Initializes a new instance of the FendaRen.Text.Span structure with positive
        //     values.
        //
        // Parameters:
        //   start:
        //     The start position of the span.
        //
        //   length:
        //     The length of the span.
        public Span(int start, int length)
        {
            _start = start;
            _length = length;
        }
    }
}

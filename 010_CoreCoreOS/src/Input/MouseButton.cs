/*
 * Mouse buttons numbered from 1, so Middle is 2, Right is 3, and the two extra buttons are 4 and
 * 5.
 */
namespace Core.CoreOS.Input
{
    public enum MouseButton
    {
        Left = 1,
        Middle,
        Right,
        Extra1,
        Extra2
    } /* MouseButton */
}

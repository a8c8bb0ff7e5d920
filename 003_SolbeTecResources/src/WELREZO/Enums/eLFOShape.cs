/*
 * Waveform shapes, with explicit values zero through four.
 */
namespace SolbeTec.Resources.WELREZO.Enums
{
    public enum eLFOShape
    {
        InverseSawtooth = 0,
        Sawtooth = 1,
        Sine = 2,
        Square = 3,
        Triangle = 4,
    }

}

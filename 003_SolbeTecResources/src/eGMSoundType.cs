namespace SolbeTec.Resources
{
    /// <summary>
    /// Indicates whether a given GMSound (wav/ogg/mp3) loads for GM:S to do mono, stereo or 3D audio spatialisation.
    /// </summary>
    public enum eGMSoundType
    {
        /// <summary>
        /// GM:S spatialises.
        /// </summary>
        Mono = 0x00,

        /// <summary>
        /// GM:S adds another fixed pan.
        /// </summary>
        Stereo = 0x01,

        /// <summary>
        /// WELREZO does stereo panning, and also volume variation with distance, and doppler.
        /// </summary>
        _3D = 0x02
    };
}

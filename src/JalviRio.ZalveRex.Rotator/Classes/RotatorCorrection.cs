namespace JalviRio.ZalveRex.Rotator.Classes
{
    /// <summary>
    /// Describes possible correction to the calculated rotator angle
    /// </summary>
    public class RotatorCorrection
    {
        /// <summary>
        /// The corrections are active
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// The possible positions for correction
        /// </summary>
        public CorrectionPositions Positions { get; set; }

        /// <summary>
        /// The table that contains correction values in degrees
        /// </summary>
        public int[] Corrections { get; set; }

        /// <summary>
        /// Each value equals its step count, so casting to int gives the number of positions.
        /// </summary>
        public enum CorrectionPositions { Four = 4, Eight = 8 }
    }
}

/*
 * Holds one rotator's correction table as returned by GetCorrections: an active flag, 4 or 8
 * positions, and the values.
 */
namespace JalviRio.ZalveRex.Rotator.Client
{
	public class RotatorCorrection
	{
		public enum CorrectionPositions
		{
			Four = 4,
			Eight = 8
		}
		public bool IsActive { get; set; }
		public CorrectionPositions Positions { get; set; }
		public int[] Corrections { get; set; }
	}
}

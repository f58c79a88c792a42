/*
 * Holds one rotator's state as filled from status frames, with flags derived from Rotation, Mode
 * and the limits.
 */
using System;
using System.Windows.Controls;

namespace JalviRio.ZalveRex.Rotator.Client
{
	public class Rotator
	{
		public UserControl Dial { get; set; }
		public int Number { get; set; }
		public string Name { get; set; }
		public int Azimuth { get; set; }
		public int Limit_CW { get; set; }
		public int Limit_CCW { get; set; }
		public string Mode { get; set; }
		public int Rotation { get; set; }
		public int Offset { get; set; }
		public int Target { get; set; }
		public bool Limited { get; set; }
		public int Start { get; set; }
		public DateTime? Updated { get; set; }

		public bool IsRotating
		{
			get
			{
				return Rotation > 0;
			}
		}
		public bool IsRotatingCW
		{
			get
			{
				return Rotation == 1;
			}
		}
		public bool IsRotatingCCW
		{
			get
			{
				return Rotation == 2;
			}
		}
		public bool IsElevator
		{
			get
			{
				return Mode == "E";
			}
		}
		public bool IsOverNorth
		{
			get
			{
				return Limit_CW <= Limit_CCW;
			}
		}

		/// <summary>
		/// When over north (for example, CW 10 and CCW 95), only the arc strictly between the
		/// limits is refused, so 50 fails while 10 and 200 pass. Otherwise (for example, CW 350 and
		/// CCW 45), only 45 to 350 inclusive passes.
		/// </summary>
		public bool CanRotate(int azimuth)
		{
			if (azimuth < 0 || azimuth > 360)
				return false;
			else
				return 
					((IsOverNorth &&	!(azimuth > Limit_CW && azimuth < Limit_CCW)) 
					|| 
					(!IsOverNorth &&	(azimuth <= Limit_CW && azimuth >= Limit_CCW)));
		}

		/// <summary>
		/// For example, Start 315, Target 90 and Limit_CW 10 give sCW 55 and sCCW 135, so the
		/// counter-clockwise branch is used: at Azimuth 200, (225 − 110) / 225 gives 51 percent.
		/// </summary>
		public int GetPercents()
		{
			double sCW = Math.Abs(Limit_CW <= Start ? Math.Abs(Limit_CW - Start) - 360 : -Math.Abs(Limit_CW - Start));
			double sCCW = Math.Abs(Target <= Start ? Math.Abs(Target - Start) - 360 : -Math.Abs(Target - Start));
			double sCWOp = 360 - sCCW;

			double cCW = Math.Abs(Target <= Azimuth ? Math.Abs(Target - Azimuth) - 360 : -Math.Abs(Target - Azimuth));
			double cCWOp = 360 - cCW;
			int t = 0;
			if (sCCW <= sCW)
			{
				t = (int)(((sCCW - cCW) / sCCW) * 100);
			}
			else
			{
				t = (int)(((sCWOp - cCWOp) / sCWOp) * 100);
			}
			
			return t;
		}
	}
}

/*
 * Holds a name and an azimuth string as XML attributes; Clone returns a copy of both.
 */
using System.Xml.Serialization;

namespace JalviRio.ZalveRex.Rotator.Client
{
	public class Preset
	{
		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string Azimuth { get; set; }
		public Preset Clone()
		{
			return new Preset() { Name = Name, Azimuth = Azimuth };
		}
	}
}

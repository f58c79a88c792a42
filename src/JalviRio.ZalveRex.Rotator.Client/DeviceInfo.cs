/*
 * Parses one UDP discovery reply into a firmware version, two rotator names and azimuths, and the
 * sender's endpoint. If the reply does not fit the pattern, only EndPoint is set and the other
 * fields keep their defaults.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Text.RegularExpressions;

namespace JalviRio.ZalveRex.Rotator.Client
{
	public class DeviceInfo
	{
		public string Version { get; set; }
		public string R1_Name { get; set; }
		public int R1_Azimuth { get; set; }
		public string R2_Name { get; set; }
		public int R2_Azimuth { get; set; }
		public IPEndPoint EndPoint {get;set;}
		internal DeviceInfo(byte[] data, IPEndPoint client)
		{
			string dataString = Encoding.UTF8.GetString(data);
			// The pattern is a non-space version token, a space, a 12-character name, an azimuth
			// of up to three digits or spaces, a space, then a second name and azimuth in the same
			// form.
			Match m = Regex.Match(dataString, @"^([.\S]+)\s(.{12})([\s\d]{1,3})\s(.{12})([\s\d]{1,3})$");
			if (m.Success)
			{
				Version = m.Groups[1].Value;
				R1_Name = m.Groups[2].Value.Trim();
				R1_Azimuth = int.Parse(m.Groups[3].Value);
				R2_Name = m.Groups[4].Value.Trim();
				R2_Azimuth = int.Parse(m.Groups[5].Value);
			}
			this.EndPoint = client;
		}
		/// <summary>
		/// The answer carries no device name, so the address serves as the name.
		/// </summary>
		public Device Create()
		{
			// The port is the UDP source port the reply came from.
			return new Device(EndPoint.Address.ToString(), EndPoint.Address.ToString(), EndPoint.Port);
		}
		public override string ToString()
		{
			// An azimuth of 999 is displayed as "---".
			return String.Format("{0}: {1}@{2}°, {3}@{4}° [{5}:{6}]", Version, R1_Name, R1_Azimuth == 999 ? "---" : R1_Azimuth.ToString(), R2_Name, R2_Azimuth == 999 ? "---" : R2_Azimuth.ToString(),  EndPoint.Address.ToString(), EndPoint.Port);
		}
	}
}

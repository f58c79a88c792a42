/*
 * Parses a device's UTF-8 text reply into a version and two named rotators with azimuths, keeps
 * the sender's endpoint, and formats them for display. The expected text is a non-space version
 * token, one whitespace character, then two pairs of a 12-character name field followed by one to
 * three digits or spaces.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalviRio.ZalveRex.Rotator.Classes
{
    public class DeviceInfo
    {
        public string Version { get; set; }
        public string R1_Name { get; set; }
        public int R1_Azimuth { get; set; }
        public string R2_Name { get; set; }
        public int R2_Azimuth { get; set; }

        public IPEndPoint EndPoint 
        { get; set; }

        internal DeviceInfo(byte[] data, IPEndPoint client)
        {
            string info = System.Text.Encoding.UTF8.GetString(data);
            var m = System.Text.RegularExpressions.Regex.Match
                (info, @"^([.\S]+)\s(.{12})([\s\d]{1,3})\s(.{12})([\s\d]{1,3})$");
            // If the text does not match, the fields keep their defaults, but EndPoint is still
            // set.
            if(m.Success)
            {
                this.Version = m.Groups[1].Value;
                this.R1_Name = m.Groups[2].Value.Trim();
                // A padded field such as "  7" parses to 7.
                this.R1_Azimuth = int.Parse(m.Groups[3].Value);
                this.R2_Name = m.Groups[4].Value.Trim();
                this.R2_Azimuth = int.Parse(m.Groups[5].Value);
            }

            this.EndPoint = client;
        }
        public Device Create()
        {
            return null;
        }

        public override string ToString()
        {
            // An azimuth of 999 is printed as "---" instead of a number.
            return string.Format("{0}: {1}@{2}°, {3}@{4}° [{5}:{6}]",
                this.Version, 
                this.R1_Name, this.R1_Azimuth == 999 ? "---" : this.R1_Azimuth.ToString(),
                this.R2_Name, this.R2_Azimuth == 999 ? "---" : this.R2_Azimuth.ToString(), 
                this.EndPoint.Address.ToString(), this.EndPoint.Port);
        }
    }
}

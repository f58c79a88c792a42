/*
 * Connects a client to a networked antenna rotator controller, or to an in-process simulation of
 * one. Discover broadcasts a query on each IPv4 address of every adapter that is up, and turns
 * each reply into a DeviceInfo. Connect starts a BackgroundWorker loop that connects over TCP,
 * checks the firmware version with "|v", then polls "|h" every 100 ms. ProcessBuffer parses each
 * status frame into Rotators, and ReportProgress passes data, errors and configuration changes to
 * the public events. The command methods share the socket with that loop, so every send-and-read
 * pair runs while holding Lock, which the worker creates; Connect must therefore run before any
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace JalviRio.ZalveRex.Rotator.Client
{
	/// <summary>
	/// Name, Address, Port, BackgroundImage and Presets are XML-serialized settings, while Rotators
	/// and Version are live state kept out of the XML.
	/// </summary>
	public class Device
	{
		public event RotatorResponseHandler OnDataReceived;
		public event RotatorResponseHandler OnConnectionError;
		public event RotatorResponseHandler OnUpgrade;
		public event EventHandler OnConfigurationUpdate;

		public delegate void RotatorResponseHandler(object sender, RotatorDeviceResponse response);

		/// <summary>
		/// For each address the method listens for at most 3 seconds, and timeout is the longest
		/// silence allowed between replies, so a call can block for several seconds per adapter.
		/// Replies are not de-duplicated, so a unit that answers on two adapters gives two entries.
		/// </summary>
		public static DeviceInfo[] Discover(int timeout = 1000)
		{
			List<DeviceInfo> devices = new List<DeviceInfo>();
			foreach( NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces() )
			{
				if (adapter.OperationalStatus == OperationalStatus.Up)
				{
					foreach(UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
						if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							// A failure to create, bind or send on one address is swallowed, and
							// the next address is tried.
							try
							{
								UdpClient udp = new UdpClient();
								try
								{
									// Broadcast must be on to send to 255.255.255.255. DontRoute
									// and binding to this adapter's address keep the query on that
									// adapter's own segment, and port 0 takes an ephemeral port
									// that the replies come back to.
									udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
									udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, true);
									udp.Client.Bind(new IPEndPoint(ip.Address, 0));
									udp.Client.ReceiveTimeout = timeout;
									byte[] dgram = UTF8Encoding.UTF8.GetBytes("|I");
									udp.Send(dgram, dgram.Length, new IPEndPoint(IPAddress.Broadcast, 9006));
									DateTime start = DateTime.Now;
									// Each Receive can block for up to timeout ms, so the 3-second
									// window is checked only between replies.
									while ((DateTime.Now - start).TotalSeconds < 3)
									{
										IPEndPoint client;
										byte[] data;
										try
										{
											client = new IPEndPoint(IPAddress.Any, 0);
											data = udp.Receive(ref client);
											Console.WriteLine(client.ToString());
											devices.Add(new DeviceInfo(data, client));
											// The event fires once per reply on the caller's
											// thread, with the new DeviceInfo as sender, while
											// discovery is still running.
											if(DeviceDiscovered != null) DeviceDiscovered(devices.Last(), new EventArgs());
										}
										catch 
										{
											// A receive timeout or a reply that fails to parse
											// ends listening on this address.
											break;
										}
									}
								}
								finally
								{
									udp.Close();
								}
							}
							catch { }
						}
				}
			}
			return devices.ToArray();
		}
		public static event EventHandler DeviceDiscovered;

		#region Properties

		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string Address { get; set; }
		[XmlAttribute]
		public int Port { get; set; }
		[XmlAttribute]
		public string BackgroundImage { get; set; }
		[XmlIgnore]
		public List<Rotator> Rotators { get; set; }
		[XmlArray]
		public List<Preset> Presets { get; set; }
		/// <summary>
		/// The literal address "simulator" sends the worker, SendMessage and ReadMessage to the
		/// in-process simulation instead of the network.
		/// </summary>
		public bool IsSimulator
		{
			get
			{
				return Address == "simulator";
			}
		}
		private Device Simulator { get; set; }
		[XmlIgnore]
		public Version Version { get; private set; }
		/// <summary>
		/// Name and Address must be non-null, and whitespace-only values count as empty.
		/// </summary>
		public bool IsValid 
		{ 
			get
			{ 
				return 
					this.Name.Trim().Length > 0 && 
					this.Address.Trim().Length > 0 && 
					this.Port > 0;
			}
		}
		/// <summary>
		/// True only when there are exactly two rotators and the second is in mode "E", so the pair
		/// acts as one azimuth-and-elevation unit.
		/// </summary>
		public bool IsEME
		{
			get
			{
				return (Rotators != null && Rotators.Count == 2 && Rotators[1].IsElevator);
			}
		}

		/// <summary>
		/// For example, two rotators with the second in mode "E" give 1, two azimuth rotators give
		/// 2, and a null list gives 0.
		/// </summary>
		public int Size
		{
			get
			{
				return Rotators != null ? (IsEME ? Rotators.Count - 1 : Rotators.Count) : 0; 
			}
		}

		/// <summary>
		/// Rotators must be non-null. Rotation code 1 is clockwise and 2 is counter-clockwise, as
		/// Rotator defines.
		/// </summary>
		public bool IsRotating
		{
			get
			{
				foreach (Rotator item in this.Rotators)
					if (item.IsRotating)
						return true;
				return false;
			}
		}
		public bool IsRotatingCW
		{
			get
			{
				foreach (Rotator item in this.Rotators)
					if (item.IsRotatingCW)
						return true;
				return false;
			}
		}
		public bool IsRotatingCCW
		{
			get
			{
				foreach (Rotator item in this.Rotators)
					if (item.IsRotatingCCW)
						return true;
				return false;
			}
		}
		#endregion 

		public static RegistryKey Registry { get; set; }
		#region Constructor

		public Device()
		{
			// The key is static: the first construction opens the one key that all devices share.
			if (Registry == null)
				Registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\BRATALIN Signature\Rotator Genius");
		}
		public Device(string name, string address, int port) : this()
		{
			this.Name = name;
			this.Address = address;
			this.Port = port;
		}
		#endregion

		#region Worker Thread

		private IPEndPoint Endpoint { get; set; }
		private TcpClient Client { get; set; }
		private BackgroundWorker Worker { get; set; }
		/// <summary>
		/// Worker_DoWork replaces this object each time it starts, so it is null until the worker
		/// has run at least once.
		/// </summary>
		private object Lock { get; set; }

		/// <summary>
		/// This does nothing while a worker exists. Worker_DoWork sets Worker back to null when it
		/// ends, so calling Connect after Disconnect starts a new loop.
		/// </summary>
		public void Connect()
		{
			if (Worker == null)
			{
				Worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
				Worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
				Worker.ProgressChanged += new ProgressChangedEventHandler(Worker_ProgressChanged);
				Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
				Worker.RunWorkerAsync();
			}
		}
		/// <summary>
		/// ReportProgress codes used here and in ProcessBuffer are: 0 for a status frame as bytes,
		/// 1 for error text, and 2 when the rotator list has been rebuilt.
		/// </summary>
		void Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			Lock = new object();
			if (IsSimulator)
				DoSimulator();
			else
			{
				while (!((BackgroundWorker)sender).CancellationPending)
				{
					// The client is rebuilt when there is none or when the socket no longer
					// reports a connection, for example after a read timeout.
					if(Client == null || (Client != null && !Client.Connected))
					{
						if (Client != null)
						{
							try
							{
								Client.Close();
							}
							catch
							{
								Client = null;
							}
						}
						try
						{
							// Only the first resolved address is used. A name that does not
							// resolve is reported and tried again, as an unreachable unit is.
							Endpoint = new IPEndPoint(Dns.GetHostAddresses(Address).FirstOrDefault(), Port);
							InitializeConnection();
						}
						catch (Exception ex)
						{
							Worker.ReportProgress(1, ex.Message);
							Client?.Close();
							Client = null;
							// Failed connection attempts are retried every 500 ms until
							// cancellation.
							Thread.Sleep(500);
							continue;
						}
					}
					byte[] buffer = null;
					// Once a compatible version is parsed, Version stays set across reconnects, so
					// the check is not sent again.
					if (Version == null)
					{
						try
						{
							Monitor.Enter(Lock);
							SendMessage("|v");
							string ver = Encoding.UTF8.GetString(ReadMessage(72));
							// The reply must contain "v" and then three single digits. For
							// example, "v135" gives 1.3.5 and "v130" gives 1.3.0, which both pass
							// the 1.3 minimum, while "v125" gives 1.2.5, so Version is reset and
							// the check repeats.
							var m = Regex.Match(ver, @"v(\d)(\d)(\d)");
							if (!m.Success || (Version = new Version(Int32.Parse(m.Groups[1].Value), Int32.Parse(m.Groups[2].Value), Int32.Parse(m.Groups[3].Value))) < new Version(1, 3))
							{
								Version = null;
								throw new Exception();
							}
						}
						catch
						{
							// Any failure in this block, including a read timeout, is reported as
							// a firmware mismatch and retried after one second.
							Worker.ReportProgress(1, "Device firmware is not compatable with current version of Rotator Genius panel!\nPlease download and upgrade to the latest firmware.");
							Thread.Sleep(1000);
							continue;
						}
						finally 
						{
							Monitor.Exit(Lock);
						}
					}
					try
					{
						Monitor.Enter(Lock);
						SendMessage("|h");
						buffer = ReadMessage(72);
					}
					catch (Exception ex)
					{
						Worker.ReportProgress(1, ex.Message);
					}
					finally
					{
						Monitor.Exit(Lock);
						// The frame is parsed after the lock is released, and only when the read
						// succeeded.
						if (buffer != null)
						{
							ProcessBuffer(Encoding.ASCII.GetString(buffer));
							Worker.ReportProgress(0, buffer);
						}
					}
					Thread.Sleep(100);
				}
				try
				{
					if (Client != null)
						Client.Close();
				}
				catch { }
			}
			// Setting Worker to null is the signal that Disconnect and Upgrade wait for.
			Worker = null;
		}

		#region Simulator

		/// <summary>
		/// The simulated unit is a second Device holding two rotators loaded from the shared
		/// registry key, with defaults used on first run. Every 100 ms it formats a frame in the
		/// same 72-character "|h" layout a real unit sends, and feeds it through ProcessBuffer and
		/// ReportProgress.
		/// </summary>
		private void DoSimulator()
		{
			this.Simulator = new Device()
			{
				Name = this.Name,
				Address=this.Address,
				Port=this.Port
			};
			this.Simulator.Rotators = new List<Rotator>();
			this.Simulator.Rotators.Add(new Rotator() { 
				Mode="A", 
				Rotation=0, 
				Name= ((string)Registry.GetValue("R1.Name", "Rotator " + 1)),
				Azimuth=(int)Registry.GetValue("R1.Azimuth", 315), 
				Limit_CW=(int)Registry.GetValue("R1.LimitCW", 10), 
				Limit_CCW=(int)Registry.GetValue("R1.LimitCCW", 95) 
			});
			this.Simulator.Rotators.Add(new Rotator() 
			{ 
				Mode="A", 
				Rotation=0, 
				Name= ((string)Registry.GetValue("R2.Name", "Rotator " + 2)),
				Azimuth=(int)Registry.GetValue("R2.Azimuth", 180), 
				Limit_CW=(int)Registry.GetValue("R2.LimitCW", 350), 
				Limit_CCW=(int)Registry.GetValue("R2.LimitCCW", 45) 
			});
			while (!Worker.CancellationPending)
			{
				Monitor.Enter(Lock);
				// After "|h", the frame has the rotator count 2 and one filler character "0".
				// Then, for each rotator, there are 34 characters: azimuth plus offset, the CW and
				// CCW limits, mode, rotation digit, offset padded to 4, target, start, a NUL
				// limited flag (so Limited parses as false), and the name cut to 10 and padded to
				// 12.
				string result = String.Format(
					"|h20{0:D3}{1:D3}{2:D3}{3}{4}{5,-4}{6:D3}{7:D3}\0{8, -12}{9:D3}{10:D3}{11:D3}{12}{13}{14,-4}{15:D3}{16:D3}\0{17,-12}",
					Simulator.Rotators[0].Azimuth + Simulator.Rotators[0].Offset,
					Simulator.Rotators[0].Limit_CW,
					Simulator.Rotators[0].Limit_CCW,
					Simulator.Rotators[0].Mode,
					Simulator.Rotators[0].Rotation,
					Simulator.Rotators[0].Offset,
					Simulator.Rotators[0].Target,
					Simulator.Rotators[0].Start,
					Simulator.Rotators[0].Name.Trim().PadRight(10).Substring(0,10),
					Simulator.Rotators[1].Azimuth + Simulator.Rotators[1].Offset,
					Simulator.Rotators[1].Limit_CW,
					Simulator.Rotators[1].Limit_CCW,
					Simulator.Rotators[1].Mode,
					Simulator.Rotators[1].Rotation,
					Simulator.Rotators[1].Offset,
					Simulator.Rotators[1].Target,
					Simulator.Rotators[1].Start,
					Simulator.Rotators[1].Name.Trim().PadRight(10).Substring(0, 10)
				);
				ProcessBuffer(result);
				Worker.ReportProgress(0, Encoding.ASCII.GetBytes(result));
				Monitor.Exit(Lock);
				Thread.Sleep(100);
			}
		}
		/// <summary>
		/// Commands use a 1-based rotator digit, and any malformed command is dropped by the catch.
		/// For example, "|A2090" moves rotator 2 to 90 degrees on its own thread, one degree per
		/// 100 ms.
		/// </summary>
		private void ProcessSimulator(string message)
		{
			try
			{
				if (message.StartsWith("|A"))
				{
					int rot = Int32.Parse(message.Substring(2, 1));
					int deg = Int32.Parse(message.Substring(3, 3));
					Rotator r = Simulator.Rotators[rot-1];
					r.Start = r.Azimuth;
					r.Target = deg;
					Thread t = new Thread(() =>
					{
						// Both values are clockwise distances from Start, one to the CW limit and
						// one to the target. For example, with Start 315, limit 10 and Target 90,
						// sCW is 55 and sCCW is 135, so the target lies beyond the limit and dir
						// becomes -1.
						double sCW = Math.Abs(r.Limit_CW <= r.Start ? Math.Abs(r.Limit_CW - r.Start) - 360 : -Math.Abs(r.Limit_CW - r.Start));
						double sCCW = Math.Abs(r.Target <= r.Start ? Math.Abs(r.Target - r.Start) - 360 : -Math.Abs(r.Target - r.Start));
						int dir = 0;
						if (sCCW <= sCW)
							dir = 1;
						else
							dir = -1;
						r.Rotation = dir == 1 ? 1 : 2;
						// The loop ends at the target, or earlier when "|S" clears Rotation.
						// Azimuth wraps between 359 and 0.
						while (r.Azimuth != r.Target && r.IsRotating)
						{
							Monitor.Enter(Lock);
							if (dir == -1 && r.Azimuth == 0)
								r.Azimuth = 359;
							else if(dir == 1 && r.Azimuth == 359)
								r.Azimuth = 0;
							else
								r.Azimuth += dir;
							Monitor.Exit(Lock);
							Thread.Sleep(100);
						}
						r.Rotation = 0;
						SaveSimulator();
					});
					t.Start();
				}
				else if (message.StartsWith("|P") || message.StartsWith("|M"))
				{
					// "|P" steps clockwise (+1) up to Limit_CW, and "|M" steps counter-clockwise
					// up to Limit_CCW.
					int effect = message.StartsWith("|P") ? 1 : -1;
					int rot = Int32.Parse(message.Substring(2,1));
					Rotator r = Simulator.Rotators[rot-1];
					Thread t = new Thread(() =>
					{
						r.Rotation = effect == 1 ? 1 : 2;
						r.Target = 999;
						r.Start = 999;
						// limit is the one in the direction of travel. Starting on it, one step is
						// taken first so the loop does not end at once.
						int limit = r.Rotation == 1 ? r.Limit_CW : r.Limit_CCW;
						if (r.Azimuth == limit)
							r.Azimuth+=effect;
						while (r.Azimuth != limit && r.IsRotating)
						{
							Monitor.Enter(Lock);
							if (effect == -1 && r.Azimuth == 0)
								r.Azimuth = 359;
							else if (effect == 1 && r.Azimuth == 359)
								r.Azimuth = 0;
							else
								r.Azimuth += effect;
							Monitor.Exit(Lock);
							Thread.Sleep(100);
						}
						r.Rotation = 0;
						SaveSimulator();
					});
					t.Start();
				}
				else if (message.StartsWith("|S"))
				{
					// Clearing Rotation makes each running move thread stop at its next check.
					Monitor.Enter(Lock);
					for (int i = 0; i < this.Simulator.Rotators.Count; i++)
						Simulator.Rotators[i].Rotation = 0;
					Monitor.Exit(Lock);
				}
				else if (message.StartsWith("|c"))
				{
					// The layout is the rotator digit at index 2, the CW limit at 3–5, the CCW
					// limit at 6–8, a mode character at 9 that is skipped, the offset at 10–13 and
					// the name at 14–25, which matches the frame Configure builds.
					int rot = Int32.Parse(message.Substring(2, 1));
					Rotator r = Simulator.Rotators[rot - 1];
					r.Limit_CW = Int32.Parse(message.Substring(3, 3));
					r.Limit_CCW = Int32.Parse(message.Substring(6, 3));
					r.Offset = Int32.Parse(message.Substring(10, 4));
					r.Name = message.Substring(14, 12).TrimEnd();
					SaveSimulator();
				}
			}
			catch { }
		}
		/// <summary>
		/// Only the name, azimuth and both limits of the two rotators are persisted; offset and
		/// mode are not kept.
		/// </summary>
		private void SaveSimulator()
		{
			Registry.SetValue("R1.Name", Simulator.Rotators[0].Name);
			Registry.SetValue("R1.Azimuth", Simulator.Rotators[0].Azimuth);
			Registry.SetValue("R1.LimitCW", Simulator.Rotators[0].Limit_CW);
			Registry.SetValue("R1.LimitCCW", Simulator.Rotators[0].Limit_CCW);
			Registry.SetValue("R2.Name", Simulator.Rotators[1].Name);
			Registry.SetValue("R2.Azimuth", Simulator.Rotators[1].Azimuth);
			Registry.SetValue("R2.LimitCW", Simulator.Rotators[1].Limit_CW);
			Registry.SetValue("R2.LimitCCW", Simulator.Rotators[1].Limit_CCW);
		}
		#endregion

		#region Device IO

		/// <summary>
		/// Socket reads and writes time out after 3 seconds. The connect itself waits at most 5
		/// seconds, and EndConnect rethrows a refused connection, which the worker then reports.
		/// </summary>
		private void InitializeConnection()
		{
			this.Client = new TcpClient();
			this.Client.ReceiveTimeout = 3000;
			this.Client.SendTimeout = 3000;
			IAsyncResult async = this.Client.BeginConnect(Endpoint.Address, Endpoint.Port, null, null);
			bool result = async.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
			if (!result)
				throw new Exception("Could not connet to device '" + Name + "' on " + Address);
			this.Client.EndConnect(async);
		}
		private void SendMessage(string message)
		{
			if (IsSimulator)
				ProcessSimulator(message);
			else
			{
				byte[] buffer = Encoding.UTF8.GetBytes(message);
				this.Client.GetStream().Write(buffer, 0, buffer.Length);
			}
		}
		/// <summary>
		/// Each call returns a new length-byte buffer filled by a single Read. With the 3 s
		/// ReceiveTimeout, a silent unit makes the Read throw IOException. The simulator returns
		/// null.
		/// </summary>
		private byte[] ReadMessage(int length = 72)
		{
			if (!IsSimulator)
			{
				byte[] buffer = new byte[length];
				this.Client.GetStream().Read(buffer, 0, length);
				Console.WriteLine(Encoding.ASCII.GetString(buffer));
				return buffer;
			}
			else
				return null;
		}

		/// <summary>
		/// Bytes are written as lowercase hex joined by "-", with "|" after the tenth byte. For
		/// example, bytes 0–11 give "00-01-…-09|0a-0b", and an empty array gives "".
		/// </summary>
		public static string ByteArrayToString(byte[] ba)
		{
			StringBuilder hex = new StringBuilder(ba.Length * 2);
			int count = 0;
			foreach (byte b in ba)
			{
				hex.AppendFormat("{0:x2}-", b);
				if (count++ == 9)
					hex.Append("|");
			}
			return hex.ToString().Trim('-').Replace("-|", "|");
		}
		#endregion

		#region Miscellaneous
		#region ProcessBuffer
		private void ProcessBuffer(string data)
		{
			Console.WriteLine(ByteArrayToString(Encoding.Default.GetBytes(data)));
			if (data.StartsWith("|h"))
			{
				// The frame must be exactly 72 characters: "|h", the rotator-count digit, one
				// skipped character and two 34-character rotator blocks. Any other shape is
				// ignored.
				Match m = Regex.Match(data, @"^\|h(\d).(.{34})(.{34})$");
				if (m.Success)
				{
					int rots = Int32.Parse(m.Groups[1].Value);
					// The list is rebuilt only when the count changes. Code 2 then tells listeners
					// through OnConfigurationUpdate.
					if (Rotators == null || Rotators.Count != rots)
					{
						Rotators = new List<Rotator>();
						for (int i = 0; i < rots; i++)
							Rotators.Add(new Rotator() { Name = "Rotator " + (i + 1), Number = i });
						Worker.ReportProgress(2);
					}

					for (int i = 0; i < rots; i++)
					{
						var m2 = Regex.Match(m.Groups[2 + i].Value, @"^([\d\s]{3})([\d\s]{3})([\d\s]{3})(\w)(\d)([\-\d\s]{4})([\d\s]{3})([\d\s]{3})(.)(.{12})$");
						if (m2.Success)
						{
							int azim = Int32.Parse(m2.Groups[1].Value);
							Rotators[i].Limit_CW = Int32.Parse(m2.Groups[2].Value);
							Rotators[i].Limit_CCW = Int32.Parse(m2.Groups[3].Value);
							Rotators[i].Mode = m2.Groups[4].Value;
							Rotators[i].Rotation = Int32.Parse(m2.Groups[5].Value);
							Rotators[i].Offset = Int32.Parse(m2.Groups[6].Value);
							Rotators[i].Target = Int32.Parse(m2.Groups[7].Value);
							Rotators[i].Start = Int32.Parse(m2.Groups[8].Value);
							// Any character other than NUL in this position marks the rotator as
							// limited.
							Rotators[i].Limited = m2.Groups[9].Value != "\0";
							Rotators[i].Name = m2.Groups[10].Value.TrimEnd();

							// While a rotator is idle, changes of 1–2 degrees within 30 s of the
							// last update are ignored. For example, a stored 120 stays when 122 is
							// read, but becomes 123 when 123 is read.
							if (Rotators[i].IsRotating || !Rotators[i].Updated.HasValue || (DateTime.Now - Rotators[i].Updated.Value).TotalSeconds > 30d || Math.Abs(azim - Rotators[i].Azimuth) > 2)
							{
								Rotators[i].Azimuth = azim;
								Rotators[i].Updated = DateTime.Now;
							}
						}
					}
				}
			}
		}
		#endregion

		private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			switch (e.ProgressPercentage)
			{
				case 0:
					if (OnDataReceived != null)
						OnDataReceived(this, new RotatorDeviceResponse() { Data = Encoding.ASCII.GetString(e.UserState as byte[]) });
					break;
				case 1:
					if (OnConnectionError != null)
						OnConnectionError(this, new RotatorDeviceResponse() { Data = e.UserState as string });
					break;
				case 2:
					if (OnConfigurationUpdate != null)
						OnConfigurationUpdate(this, new EventArgs());
					break;
			}
		}
		void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
		}
		/// <summary>
		/// The worker must exist. The three events are cleared but OnUpgrade is kept, and teardown
		/// starts only after the loop has set Worker to null. Errors during teardown are ignored.
		/// </summary>
		public void Disconnect()
		{
			Worker.CancelAsync();
			this.OnDataReceived = null;
			this.OnConnectionError = null;
			this.OnConfigurationUpdate = null;
			while (Worker != null) ;
			try
			{
				if(IsSimulator)
					SaveSimulator();
				Rotators.Clear();
				try
				{
					this.Client.Close();
				}
				catch { }
			}
			catch { }
		}

		public class RotatorDeviceResponse
		{
			public string Data { get; set; }
		}
		#endregion

		#endregion

		#region Commands
		/// <summary>
		/// rotator is 0-based and sent 1-based. For example, GoTo(0, 45) sends "|A1045", and the
		/// reply is read and discarded.
		/// </summary>
		public void GoTo(int rotator, int angle)
		{
			try
			{
				Monitor.Enter(Lock);
				SendMessage("|A" + (rotator + 1) + String.Format("{0:D3}", angle));
				ReadMessage(72);
			}
			finally { Monitor.Exit(Lock); }
		}
		public void GoCW(int rotator)
		{
			try
			{
				Monitor.Enter(Lock);
				SendMessage("|P" + (rotator + 1));
				ReadMessage(72);
			}
			finally { Monitor.Exit(Lock); }
		}
		public void GoCCW(int rotator)
		{
			try
			{
				Monitor.Enter(Lock);
				SendMessage("|M" + (rotator + 1));
				ReadMessage(72);
			}
			finally { Monitor.Exit(Lock); }
		}
		/// <summary>
		/// The query is sent up to six times with a 100 ms pause each time, and null is returned if
		/// no reply matches. For example, "1:4:5:-3:0:2;0:4:0:0:0:0" gives an active 4-position
		/// table [5,-3,0,2] and an inactive zeroed one. The simulator always ends with null.
		/// </summary>
		public RotatorCorrection[] GetCorrections()
		{
			RotatorCorrection[] corrections;
			try
			{
				Monitor.Enter(Lock);
				int i = 5;
				while (true)
				{
					SendMessage("|D");
					Thread.Sleep(100);
					// The simulator keeps no corrections and reads no reply, so it gets null.
					byte[] buffer = ReadMessage(72) ?? new byte[0];
					string data = Encoding.UTF8.GetString(buffer);
					Match m = Regex.Match(data, @"^(\d):(4|8):([:\-\d]+);(\d):(4|8):([\-:\d]+)");
					if (m.Success)
					{
						corrections = new RotatorCorrection[2] {
							new RotatorCorrection()
							{
								IsActive=m.Groups[1].Value == "1",
								Positions=(RotatorCorrection.CorrectionPositions)Int32.Parse(m.Groups[2].Value),
								Corrections=(from it in m.Groups[3].Value.Split(':') select Int32.Parse(it)).ToArray()
							},
							new RotatorCorrection()
							{
								IsActive=m.Groups[4].Value == "1",
								Positions=(RotatorCorrection.CorrectionPositions)Int32.Parse(m.Groups[5].Value),
								Corrections=(from it in m.Groups[6].Value.Split(':') select Int32.Parse(it)).ToArray()
							}
						};
						break;
					}
					else if (i-- > 0)
						continue;
					else
					{
						corrections = null;
						break;
					}
				}
			}
			finally { Monitor.Exit(Lock); }

			return corrections;
		}
		/// <summary>
		/// For example, rotator 0 with [5,-3] sends "|K1:5:-3".
		/// </summary>
		public void SetCorrections(int rotator, int[] corrs)
		{
			try
			{
				Monitor.Enter(Lock);
				SendMessage("|K" + (rotator + 1) + ":" + String.Join(":", (from it in corrs select it.ToString()).ToArray()));
				ReadMessage(72);
			}
			finally { Monitor.Exit(Lock); }
		}
		public void Stop()
		{
			try
			{
				Monitor.Enter(Lock);
				SendMessage("|S");
				ReadMessage(72);
			}
			finally { Monitor.Exit(Lock); }
		}
		/// <summary>
		/// Unlike the other commands, ix is inserted unchanged, so it must already be the 1-based
		/// rotator number. The offset is padded to 4 characters and the name to 12.
		/// </summary>
		public void Configure(int ix, Rotator rotator)
		{
			try
			{
				Monitor.Enter(Lock);
				string t = String.Format("|c{0}{1:D3}{2:D3}A{3}{4}", ix, rotator.Limit_CW, rotator.Limit_CCW, rotator.Offset.ToString().PadLeft(4).Substring(0, 4), rotator.Name.PadRight(12).Substring(0, 12));
				SendMessage(t);
				ReadMessage(72);
			}
			finally { Monitor.Exit(Lock); }
		}
		/// <summary>
		/// After the loop stops, Lock is held while OnUpgrade handlers run and the socket is torn
		/// down, each step ignoring errors. Client is left null and no new worker is started.
		/// </summary>
		public void Upgrade()
		{
			Worker.CancelAsync();
			while (Worker != null) ;
			Monitor.Enter(Lock);
			if(OnUpgrade != null)
				OnUpgrade(this, new RotatorDeviceResponse());
			try
			{
				this.Client.Client.Disconnect(false);
			}
			catch { }
			try
			{
				this.Client.Client.Close();
			}
			catch { }
			try
			{
				this.Client.Close();
			}
			catch { }
			this.Client = null;
			Monitor.Pulse(Lock);
			Monitor.Exit(Lock);
		}
		#endregion

	}
}

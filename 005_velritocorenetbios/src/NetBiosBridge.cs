/*
 * Bridges NetBIOS sessions to a TCP server. Main parses key=value arguments: findname and
 * showlanas only query the LAN adapters (lanas), while start resets each chosen lana, registers
 * the NetBIOS name on it, and runs one listener thread per lana plus a watcher that polls a stop
 * file. Each accepted NetBIOS session gets a TCP connection to the configured server, announced
 * with a frame carrying the caller's name. Two relay threads then carry the data: one moves
 * NetBIOS receives to the socket behind a 4-byte length header, and the other reads such framed
 * messages from the socket and sends their payload over the session. The stop command writes that
 * stop file and waits for the other bridge processes to exit. State is shared through statics: the
 * listener count, the listener list, the log switch and the parsed arguments.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
namespace velrito.core.netbios
{
	class NetBiosBridge
	{
		
		/// <summary>
		/// Mirrors the Win32 ADAPTER_STATUS layout that an NCBASTAT command fills; structs default
		/// to sequential layout, so the field order and widths here must match the native struct
		/// byte for byte.
		/// </summary>
		private struct AdapterStatus
		{
			 [ MarshalAs(UnmanagedType.ByValArray, SizeConst=6) ]
			 public Byte[] adapter_address;
			 public Byte    rev_major;
			 public Byte    reserved0;
			 public Byte    adapter_type;

			 public Byte    rev_minor;
			 public UInt16  duration;
			 public UInt16  frmr_recv;
			 public UInt16  frmr_xmit;

			 public UInt16  iframe_recv_err;
			 public UInt16  xmit_aborts;
			 public UInt32  xmit_success;
			 public UInt32  recv_success;

			 public UInt16  iframe_xmit_err;
			 public UInt16  recv_buff_unavail;
			 public UInt16  t1_timeouts;
			 public UInt16  ti_timeouts;

			 public UInt32  reserved1;
			 public UInt16  free_ncbs;
			 public UInt16  max_cfg_ncbs;
			 public UInt16  max_ncbs;
			 public UInt16  xmit_buf_unavail;

			 public UInt16  max_dgram_size;
			 public UInt16  pending_sess;
			 public UInt16  max_cfg_sess;
			 public UInt16  max_sess;

			 public UInt16  max_sess_pkt_size;
			 public UInt16  name_count;
		} ;

		// NCB structure
		public delegate void NcbPostHandler(ref NCB ncb);
		
		/// <summary>
		/// Field order, widths and fixed array sizes must match the native NCB, since Netbios takes
		/// it by reference; after a call, ncb_retcode, ncb_lsn, ncb_length and ncb_callname carry
		/// the results the callers read back.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct NCB
		{
			public const int NCBNAMSZ = 16;
			
			public byte ncb_command;
			public byte ncb_retcode;
			public byte ncb_lsn;
			public byte ncb_num;
			public IntPtr ncb_buffer;
			public UInt16 ncb_length;
			/// <summary>
			/// Both name fields are fixed at 16 bytes; callers build them with PadRight(NCBNAMSZ)
			/// so the array holds the full space-padded name.
			/// </summary>
			[ MarshalAs(UnmanagedType.ByValArray, SizeConst=NCBNAMSZ) ]
			public byte[] ncb_callname;
			[ MarshalAs(UnmanagedType.ByValArray, SizeConst=NCBNAMSZ) ]
			public byte[] ncb_name;
			public byte ncb_rto;
			public byte ncb_sto;
			/// <summary>
			/// A delegate field marshals as a function pointer; every NCB built in this class
			/// leaves it null, so no post routine runs on completion.
			/// </summary>
			public NcbPostHandler ncb_post;
			public byte ncb_lana_num;
			public byte ncb_cmd_cplt;
			[ MarshalAs(UnmanagedType.ByValArray, SizeConst=10) ]
			public byte[] ncb_reserve;
			public IntPtr ncb_event;
		}

		
		/// <summary>
		/// threadCountR and threadCountS count running NetBIOS-to-socket and socket-to-NetBIOS
		/// relay threads and appear only in log lines; listeners counts listen loops that have not
		/// yet ended, and the stop watcher keeps running while it is above zero.
		/// </summary>
		public static long threadCountR = 0;
		public static long threadCountS = 0;
		public static long listeners = 0;
		/// <summary>
		/// Gates the per-message read, write and timing logs in the relay threads and in
		/// readDataFromNCB.
		/// </summary>
		public static bool doLog = false;
		/// <summary>
		/// Built by parseArgs; Main reads it only after parseArgs has filled it.
		/// </summary>
		public static Hashtable progArgs = null;
		/// <summary>
		/// Created only when debug=true; log then copies every message into it, and Main runs it as
		/// the message loop after the command's work has started.
		/// </summary>
		public static OutputForm outputForm = null;
		
		/// <summary>
		/// Each access in add and remove locks this list, so listener threads can register while
		/// the stop path later kills every entry.
		/// </summary>
		public static ArrayList listenerList = new ArrayList();
		
		public static String header = "NetBiosBridge\r\n\r\nCopyright 2008, velrito Software GmbH\r\nThis program may only be used with velrito core\r\n\r\n----------------------------------------------\r\n";
		
		/// <summary>
		/// Mirrors NAME_BUFFER: a 16-byte name plus its name number and flags, the entries that
		/// follow ADAPTER_STATUS in an NCBASTAT reply.
		/// </summary>
		private struct NameBuffer
		{
			[ MarshalAs(UnmanagedType.ByValArray, SizeConst=NCB.NCBNAMSZ) ]
			 public Byte[] name;
			 public Byte    name_num;
			 public Byte    name_flags;
		} ;

		
		/// <summary>
		/// Layout filled by NCBENUM: a count followed by up to 255 (MAX_LANA+1) adapter numbers.
		/// </summary>
		[ StructLayout (LayoutKind.Sequential) ] 
		public struct LanaEnum
		{
			public Byte length;
			[ MarshalAs(UnmanagedType.ByValArray, SizeConst=255) ]
			public Byte[] lana;
		} ;
		
		/// <summary>
		/// Same layout as NameBuffer, but public.
		/// </summary>
		[ StructLayout (LayoutKind.Sequential) ] 
		public struct NAME_BUFFER
		{
			[ MarshalAs(UnmanagedType.ByValArray, SizeConst=NCB.NCBNAMSZ) ]
			public Byte[] name;
			public Byte    name_num;
			public Byte    name_flags;
		} ;
		
		
		// COMMANDS
		const byte NCBRESET  = 0x32;
		/// <summary>
		/// None of the calls here sets the NCBASYNC bit, so each Netbios call blocks its thread
		/// until the command completes.
		/// </summary>
		const byte NCBASTAT  = 0x33;
		const byte NCBENUM  = 0x37;
		const byte NCBADDNAME = 0x30;
		const byte NCBADDGRNAME = 0x36;
		const byte NCBLISTEN = 0x11;
		const byte NCBASYNC = 0x80;
		const byte NCBRECV = 0x15;
		const byte NCBSEND = 0x14;
		const byte NCBHANGUP = 0x12;
		const byte NCBFINDNAME = 0x78;

		// RETURNS
		const byte NRC_GOODRET     = 0x00;	// good return
		/// <summary>
		/// Only NRC_GOODRET is compared by name; every caller treats any other code as failure and
		/// logs the number.
		/// </summary>
		const byte NRC_BUFLEN      = 0x01;	// illegal buffer length
		const byte NRC_ILLCMD      = 0x03;	// illegal command
		const byte NRC_CMDTMO      = 0x05;	// command timed out
		const byte NRC_INCOMP      = 0x06;	// message incomplete, issue another command
		const byte NRC_BADDR       = 0x07;	// illegal buffer address
		const byte NRC_SNUMOUT     = 0x08;	// session number out of range
		const byte NRC_NORES       = 0x09;	// no resource available
		const byte NRC_SCLOSED     = 0x0a;	// session closed
		const byte NRC_CMDCAN      = 0x0b;	// command cancelled
		const byte NRC_DUPNAME     = 0x0d;	// duplicate name
		const byte NRC_NAMTFUL     = 0x0e;	// name table full
		const byte NRC_ACTSES      = 0x0f;	// no deletions, name has active sessions
		const byte NRC_LOCTFUL     = 0x11;   // local session table full
		const byte NRC_REMTFUL     = 0x12;   // remote session table full
		const byte NRC_ILLNN       = 0x13;   // illegal name number
		const byte NRC_NOCALL      = 0x14;   // no callname
		const byte NRC_NOWILD      = 0x15;   // cannot put * in NCB_NAME
		const byte NRC_INUSE       = 0x16;   // name in use on remote adapter
		const byte NRC_NAMERR      = 0x17;   // name deleted
		const byte NRC_SABORT      = 0x18;   // session ended abnormally
		const byte NRC_NAMCONF     = 0x19;   // name conflict detected
		const byte NRC_IFBUSY      = 0x21;   // interface busy, IRET before retrying
		const byte NRC_TOOMANY     = 0x22;   // too many commands outstanding, retry later
		const byte NRC_BRIDGE      = 0x23;   // error on line
		const byte NRC_CANOCCR     = 0x24;   // command completed while cancel occurring
		const byte NRC_CANCEL      = 0x26;   // command not valid to cancel
		const byte NRC_DUPENV      = 0x30;   // name defined by anther local process
		const byte NRC_ENVNOTDEF   = 0x34;   // environment not defined. RESET needed
		const byte NRC_OSRESNOTAV  = 0x35;   // required OS resources exhausted
		const byte NRC_MAXAPPS     = 0x36;   // max number of applications exceeded
		const byte NRC_NOSAPS      = 0x37;   // no saps available for netbios
		const byte NRC_NORESOURCES = 0x38;   // requested resources are not available
		const byte NRC_INVADDRESS  = 0x39;   // invalid ncb address or length > segment
		const byte NRC_INVDDID     = 0x3B;   // invalid name support dd id
		const byte NRC_LOCKFAIL    = 0x3C;   // lock of user area failed
		const byte NRC_OPENERR     = 0x3F;   // NETBIOS not loaded
		const byte NRC_SYSTEM      = 0x40;   // system error
		const byte NRC_PENDING     = 0xff;   // asynchronous command is not yet finished
		
		
		/// <summary>
		/// The int return duplicates the outcome, but all callers read ncb_retcode from the struct
		/// instead.
		/// </summary>
		[DllImport("Netapi32.dll")]
		private static extern int Netbios(ref NCB pncb);
		
		/// <summary>
		/// Dispatches on the command argument; any exception from parsing, adapter enumeration or
		/// start-up lands in the outer catch and is logged, leaving the exit code at 0.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{

			try{
				// Only the findname branch changes this, setting 1 when the name was found.
				System.Environment.ExitCode = 0;
				
				
				bool argsValid = parseArgs(args);
				
				if (argsValid)
				{

					// Only the exact value "true" opens the debug window.
					if(progArgs.ContainsKey("debug") && progArgs["debug"].ToString().Equals("true")){
						outputForm = new OutputForm();
					}
					
					ArrayList lanasWithName = new ArrayList();
					byte[] lanaNumbers = null;
					// With lana=N the array holds just that adapter; without it, every adapter
					// NCBENUM reports.
					if(progArgs.ContainsKey("lana")){
						lanaNumbers = getLanaNumbers(progArgs["lana"].ToString());
					} else {
						lanaNumbers = getLanaNumbers(null);
					}
					
					// The comparison lowercases the command, but parseArgs accepts only the exact
					// spellings start, stop, findName and showlanas, so other casings are rejected
					// before this point.
					if(progArgs["command"].ToString().ToLower().Equals("findname")){
						
						// reset Lana for clean state
						foreach(byte lanaNumber in lanaNumbers){
							resetLana(lanaNumber);
						}
						
						// The uppercased name is also what stop and the watcher use to build the
						// stop file name, so both sides agree on the file.
						String name = ((String)progArgs["netbiosname"]).ToUpper();
						
						// sending find name...
						bool found = false;
						// Stops at the first adapter on which the name resolves; later adapters
						// are not queried.
						foreach(byte lanaNumber in lanaNumbers){
							found = findName(lanaNumber, name);
							if (found){
								break;
							}
						}
						
						// Exit code 1 means found; for example, a name answered on the second of
						// three lanas ends the loop there and yields 1.
						if(!found){
							// name not found
							System.Environment.ExitCode = 0;
						} else {
							System.Environment.ExitCode = 1;
						}

					}else if(progArgs["command"].ToString().ToLower().Equals("showlanas")){
						
						String lanaLog = "";
						
						lanaLog += "Printing all available LANA-Numbers:\r\n";
						// Numbering starts at 1; for lanas {0, 3} this prints "#1: 0" and "#2: 3".
						for(int i=0;i<lanaNumbers.Length;i++){
							lanaLog += "  Lana-Number #"+(i+1)+": "+lanaNumbers[i]+"\r\n";
						}
						
						// This dialog is shown modally even without debug=true and blocks until
						// closed.
						OutputForm of = new OutputForm();
						of.addText(NetBiosBridge.header+lanaLog);
						of.ShowDialog();
						
						System.Environment.ExitCode = 0;

					} else if(progArgs["command"].ToString().ToLower().Equals("stop")){
						
						// stopServer writes the stop file and then blocks until the other bridge
						// processes are gone.
						String name = ((String)progArgs["netbiosname"]).ToUpper();
						
						// sending stop
						stopServer(name);

					} else if(progArgs["command"].ToString().ToLower().Equals("start")){
						
						String name = ((String)progArgs["netbiosname"]).ToUpper();
						
						// reset Lana for clean state
						foreach(byte lanaNumber in lanaNumbers){
							// Resetting clears the names and sessions each adapter held before the
							// name is added again.
							resetLana(lanaNumber);
						}

						bool found = false;
						
						if(!found){

							// clean up
							cleanUp(name);

							// name not found
							String address = (String) progArgs["server"];
							// A non-numeric port makes int.Parse throw into the outer catch after
							// the stop file was removed, and no listener is started.
							int port = int.Parse((String) progArgs["port"]);

							// start log...
							log("Name not found, adding name to NetBios...");
							
							// Only adapters where NCBADDNAME succeeded get a listener; a name
							// rejected on one adapter, for example as a duplicate, just skips that
							// adapter.
							foreach(byte lanaNumber in lanaNumbers){
								bool hasName = addNameToLana(lanaNumber, name);
								if(hasName){
									lanasWithName.Add(lanaNumber);
								}
							}
							
							// 1 thread for each lana-number
							foreach(byte b in lanasWithName){
								// The constructor increments listeners and registers itself before
								// the thread starts, so the count is complete by the time the
								// watcher's loop first checks it.
								ListenThreadClass ltc = new ListenThreadClass(b, name, address, port);
								ThreadStart job = new ThreadStart(ltc.doJob);
								Thread thread = new Thread(job);
								thread.Start();
							}
							
							// If no adapter accepted the name, listeners is 0 and the watcher ends
							// at once.
							StopWatcherThreadClass swtc = new StopWatcherThreadClass(name);
							ThreadStart swjob = new ThreadStart(swtc.doJob);
							Thread swthread = new Thread(swjob);
							swthread.Start();

						} else {
							
							// notify already in use
							log("NetBios Name: "+name+" already in use, aborting...");
							
						}
					}

				}
			} catch (Exception e){
				// Without a debug window this message only reaches the console.
				log("Error starting bridge: "+e.Message);
			}

			// Application.Run blocks Main until the form is closed; the threads started above are
			// foreground threads and keep the process alive on their own.
			if(outputForm!=null){
				System.Windows.Forms.Application.Run(outputForm);
			}
		}

		public static void addToListenerList(ListenThreadClass ltc){
			lock(listenerList){
				listenerList.Add(ltc);
			}
		}
		
		public static void removeFromListenerList(ListenThreadClass ltc){
			lock(listenerList){
				listenerList.Remove(ltc);
			}
		}
		

		public static void notifyStopListener(){
			// Iterates over a copy because each kill removes its listener from listenerList, which
			// would otherwise change the list during enumeration.
			foreach(ListenThreadClass ltc in ((ArrayList) (listenerList.Clone()))){
				ltc.kill();
			}
		}
		
		public class StopWatcherThreadClass{
			
			String name;
			
			public StopWatcherThreadClass(String name){
				this.name = name;
			}
			
			public void doJob(){
				
				// A relative path, resolved against the working directory, so stop must run in the
				// same directory as start.
				String fname = "NetBiosBridge_"+name+".stop";
				
				// Ends only after every listen loop has finished and decremented listeners.
				while(listeners>0){
					try {
						Thread.Sleep(TimeSpan.FromMilliseconds(1000));
						// The file is deleted before the listeners are killed; the loop keeps
						// polling each second until the killed listeners have decremented the
						// count to zero.
						if(File.Exists(fname)){
							log("stop all");
							cleanUp(name);
							notifyStopListener();
							log("all stopped");
						}
						
						log("Listeners: "+listeners);
					} catch (Exception e){
					}
				}
				log("StopWatcher finished");
			}		

		}
		
		public class ListenThreadClass{
			
			byte lana;
			bool isRunning;
			String name;
			String toAddress;
			int toPort = -1;
			
			public ListenThreadClass(byte lana, String name, String toAddress, int toPort){
				// Incremented in the constructor and decremented at the end of doJob, so the count
				// covers a listener from creation until its loop exits.
				Interlocked.Increment(ref listeners);
				this.lana = lana;
				this.name = name;
				this.toAddress = toAddress;
				this.toPort = toPort;
				
				NetBiosBridge.addToListenerList(this);
			}
			
			/// <summary>
			/// Clearing isRunning stops the loop after its current pass, and NCBRESET cancels the
			/// listen this thread is blocked in; that listen then returns a non-good code and doJob
			/// breaks out. The reset also drops the name and every session on this lana.
			/// </summary>
			public void kill(){
				isRunning = false;
				resetLana(lana);
				
				NetBiosBridge.removeFromListenerList(this);
			}
			
			
			public void doJob(){
				try {

					isRunning = true;
					
					while (isRunning){
						
						try {
							
							NCB ncb = new NCB();
							ncb.ncb_command = NCBLISTEN;
							ncb.ncb_lana_num = lana;
							// ASCII encoding turns non-ASCII characters into '?', and the padding
							// makes the name at least 16 bytes.
							ncb.ncb_name = System.Text.Encoding.ASCII.GetBytes(name.PadRight(NCB.NCBNAMSZ));
							// A callname of "*" accepts a call from any remote name.
							ncb.ncb_callname = System.Text.Encoding.ASCII.GetBytes("*".PadRight(NCB.NCBNAMSZ));
							
		

							log("Listening on lana: "+lana);
							
							// Blocks until a remote station calls the name or the command fails or
							// is cancelled.
							Netbios(ref ncb);
							
							log("Got connect on lana: "+lana);
							
							// Any other code, including a listen cancelled by kill, ends this
							// listener.
							if(ncb.ncb_retcode==NRC_GOODRET){
								// has connect
								byte sessId = ncb.ncb_lsn;
								// The caller's name keeps its trailing padding, so it is always 16
								// characters here.
								String callName = System.Text.Encoding.ASCII.GetString(ncb.ncb_callname);
								
								log("\n======================================\n"+
								    "Got Connect: "+ncb.ncb_retcode+"\n"+
								    "sessId: "+sessId+"\n"+
								    "from: "+callName+"\n"+
								    "\n======================================\n");
								
								Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
								socket.NoDelay = true;
								log("Connecting to CIFS-Server...");
								try {
							        // A literal IP address is tried first; otherwise the host name
							        // is resolved and the first address returned is used.
							        IPAddress addr = null;
									try {
										addr = IPAddress.Parse(toAddress);
									} catch (Exception e){
										
									}
									
									if(addr == null){
								        IPHostEntry hostInfo = Dns.Resolve(toAddress);
								        IPAddress[] addresses = hostInfo.AddressList;
								        addr = addresses[0];
									}
									
							        IPEndPoint endpoint =new IPEndPoint(addr, toPort);
							        socket.Connect(endpoint);
								} catch (Exception e){
									// The caller's session is hung up before the outer catch
									// resumes listening.
									socket.Close();
									hangUp(lana, sessId);
									throw;
								}
						        
								log("Connected!");

								if(callName!=null){
									try{
										byte[] callNameBuffer = System.Text.Encoding.ASCII.GetBytes(callName);
										// Frame layout: type byte 10, a zero byte, then a
										// big-endian 16-bit length with only the low byte set, so
										// the name must be under 256 bytes; a 16-byte name sends
										// 10, 0, 0, 16 and then its 16 bytes.
										byte[] header = new Byte[4];
										header[0] = 10; // FRAME_NBTCLIENTINFO
										header[1] = 0;
										header[2] = 0; // HIGHER LENGTH OF BUFFER
										header[3] = (byte) callNameBuffer.Length; // LOWER LENGTH OF BUFFER
										
										NetworkStream networkStream = new NetworkStream(socket);
										
										networkStream.Write(header, 0, 4);
										networkStream.Write(callNameBuffer, 0, callNameBuffer.Length);
										networkStream.Flush();
										
										// probe connection
										int count = networkStream.Read(header, 0, 4);
										bool invalidConn = false;
										if(count==4){
											if(header[0] != 0){
												invalidConn = true;
											}
										} else {
											invalidConn = true;
										}
										
										if(invalidConn){
											log("invalid connection, break connection");
											socket.Close();
											hangUp(lana, sessId);
											// Returns to the top of the loop, so the same thread
											// listens for the next caller.
											continue;
										}
									} catch (Exception e){
										socket.Close();
										hangUp(lana, sessId);
										throw;
									}
								}
								
						        log("connection is valid, continue...");

								// Both relays share the session number and the socket, and each
								// holds a reference to the other so whichever ends first can kill
								// its partner.
								NTBToCIFSThreadClass rtc = new NTBToCIFSThreadClass(sessId, lana, socket);
								CIFSToNTBThreadClass stc = new CIFSToNTBThreadClass(sessId, lana, socket);

								ThreadStart rjob = new ThreadStart(rtc.doJob);
								Thread rthread = new Thread(rjob);
								
								ThreadStart sjob = new ThreadStart(stc.doJob);
								Thread sthread = new Thread(sjob);
								
								// The links are set before either thread starts, so other is
								// available from each thread's first instruction.
								rtc.setCIFSToNTBThreadClass(stc);
								stc.setNTBToCIFSThreadClass(rtc);
								
								// Start new Thread...
								rthread.Start();
								sthread.Start();
								
							} else {
								// bad connect, return...
								log("bad connect, exit on lana: "+lana);
								// The listener thread ends here; its lana gets no further listens.
								break;
							}
						} catch (Exception e){
							// Exceptions, including those rethrown after a hang-up, land here and
							// the loop listens again while isRunning stays true.
							log("error listening...continue...");
						}
						
					}
				} catch (Exception e){
					log("rtc: Error 2: "+e.Message);
				}

				log("End listening on lana: "+lana);
				// Decremented exactly once per listener, which lets the stop watcher finish when
				// all have ended.
				Interlocked.Decrement(ref listeners);
			}
		}
		
		public class NTBToCIFSThreadClass{
			
			bool isRunning;
			bool inKill = false;
			byte sessId;
			byte lana;
			Socket socket;
			CIFSToNTBThreadClass other;
			
			public NTBToCIFSThreadClass(byte sessId, byte lana, Socket socket){
				this.sessId = sessId;
				this.lana = lana;
				this.socket = socket;
			}
			
			/// <summary>
			/// Only the first call made while running acts. Closing the socket makes this thread's
			/// next stream write fail; a receive it is blocked in ends through the partner's
			/// hang-up.
			/// </summary>
			public void kill(){
				if(!inKill && isRunning){
					inKill = true;
					isRunning = false;
					try {
						socket.Close();
					} catch (Exception e){
						
					}
				}
			}
			
			public void setCIFSToNTBThreadClass(CIFSToNTBThreadClass c){
				other = c;
			}
			
			// Read from NTB write socket
			public void doJob(){
				
				try {
					threadCountR++;

					isRunning = true;
					
					if(socket!=null){

						NetworkStream networkStream = new NetworkStream(socket);
						while(isRunning){
							
							try {
								
								// Ticks divided by 10000 gives milliseconds, used only for timing
								// in log lines.
								long beginTimeTest = DateTime.Now.Ticks/10000;
								
								byte[] buffer = null;
								
								// Returns -1 on any non-good receive, such as a session closed by
								// a hang-up; otherwise the byte count, with four free bytes at the
								// front of buffer.
								int count = NetBiosBridge.readDataFromNCB(lana, sessId, out buffer, 0);
								if(count<0){
									break;
								}
								
								if(count>=0 && buffer!=null){
									if(count>0){
										try{
											
											// Fills the four reserved bytes with type 0, a zero
											// byte and the big-endian length; 1500 bytes gives 0,
											// 0, 5, 220 and 1504 bytes written. The 40000-byte
											// receive limit keeps the length within 16 bits.
											buffer[0] = 0x00;
											buffer[1] = 0x00;
											buffer[2] = (byte) ((count & 0xff00) >> 8);
											buffer[3] = (byte) (count & 0xff);
											
											networkStream.Write(buffer, 0, buffer.Length);
											networkStream.Flush();
											
											if(doLog){
												log((DateTime.Now.Ticks/10000)-beginTimeTest+" rtc: Written to socket: amount="+count+", sessId="+sessId);
											}
											
										}catch (Exception e){
											log("rtc: Error writing, sessId="+sessId);
											break;
										}
									
									}else{
										if(doLog){
											log("rtc: >>> Ignoring 0 read from ntb, sessId="+sessId);
										}
									}
								} else {
									try {
										socket.Close();
									} catch (Exception e){
										
									}
									break;
								}
								
							} catch (Exception e){
								log("rtc: Error 1: "+e.Message);
								break;
							}

							if(doLog){
								log(" ");
							}
						}
						
						log("rtc: Receiver close, sessId="+sessId);
						
						// This side never hangs up; closing the socket makes the partner's
						// blocking read end, and the partner hangs up the session after its loop.
						if(other!=null){
							other.kill();
						}
						
						try {
							socket.Close();
						} catch (Exception e){
							
						}
						
						
					}
				} catch (Exception e){
					log("rtc: Error 2: "+e.Message);
				}

				threadCountR--;
				log("rtc: ThreadCountR: "+threadCountR);
				log("rtc: ThreadCountS: "+threadCountS);
			}
		}
		
		public class CIFSToNTBThreadClass{
			
			bool isRunning;
			bool inKill = false;
			byte sessId;
			byte lana;
			Socket socket;
			NTBToCIFSThreadClass other;
			
			
			public CIFSToNTBThreadClass(byte sessId, byte lana, Socket socket){
				this.sessId = sessId;
				this.lana = lana;
				this.socket = socket;
			}
			
			public void setNTBToCIFSThreadClass(NTBToCIFSThreadClass c){
				other = c;
			}
			
			/// <summary>
			/// Only the first call made while running acts; closing the socket makes a blocking
			/// Read in doJob fail or return 0, which ends the loop, and the session is then hung
			/// up.
			/// </summary>
			public void kill(){
				
				if(!inKill && isRunning){
					inKill = true;
					isRunning = false;
					try {
						socket.Close();
					} catch (Exception e){
						
					}
				}
			}
			
			// Read from socket, write to NTB.
			public void doJob(){

				try {

					threadCountS++;
					isRunning = true;
					
					if(socket!=null){

						NetworkStream networkStream = new NetworkStream(socket);
						
						while(isRunning){
							
							try {
								long beginTimeTest = DateTime.Now.Ticks/10000;
								
								
								
								byte[] header = new byte[4];
								// The header may arrive in pieces, so this reads until all 4 bytes
								// are in or the stream ends; then the unread bytes stay zero.
								int headerRead = 0;
								int headerCount;
								while(headerRead<4 && (headerCount = networkStream.Read(header, headerRead, 4-headerRead))>0){
									headerRead += headerCount;
								}
								
								// Only bytes 2 and 3 carry the length, so at most 65535; 00 00 01
								// 2C gives 256 + 44 = 300. A stream that ends before the header
								// leaves zeros, so the length is 0 and the relay stops.
								int shouldRead = ((header[2]) << 8) + header[3];
								
								if(doLog){
									log((DateTime.Now.Ticks/10000)-beginTimeTest+" stc: Should read: amount="+shouldRead+", sessId="+sessId+", "+header[0]+", "+header[1]+", "+header[2]+", "+header[3]);
								}
								
									int lenOfBuffer = shouldRead;
								if(lenOfBuffer > 0){
									
									// A non-zero frame type means the server rejects the session,
									// so the relay ends; the NetBIOS session is hung up after the loop.
									if(header[0]!=0){
										
										if(doLog){
											log("Error...");
										}
										
										break;
									}
									
									byte[] buffer = new byte[lenOfBuffer];
									int bufferWritten = 0;
									int count = 0;
									// Reads until the whole payload has arrived or the stream
									// ends, advancing the offset by each partial count.
									while(lenOfBuffer>0){
										count = networkStream.Read(buffer, bufferWritten, lenOfBuffer);
										if(count<=0){
											break;
										}
										lenOfBuffer -= count;
										bufferWritten += count;
									}
									
									// The length counts only if every byte arrived; a payload cut
									// short by the stream ending gives 0, which closes the socket
									// and ends the relay.
									int read = (lenOfBuffer > 0) ? 0 : buffer.Length;
									
									
									if(read>0){
										
										if(doLog){
											log("stc: Read from socket: amount="+read+", sessId="+sessId);
										}
										// The payload goes out as one NCBSEND; a length of at most
										// 65535 fits ncb_length.
										byte ret = sendDataToNCB(lana, sessId, buffer, 0, buffer.Length);
											
										if(ret!=NRC_GOODRET){
											
											if(doLog){
												log("stc: Error sending to ncb, aborting connection: ret="+ret+", sessId="+sessId);
											}
											break;
										}
										
										if(doLog){
											log((DateTime.Now.Ticks/10000)-beginTimeTest+" stc: Sent to ntb: ret="+ret+", sessId="+sessId);
										}
										
									} else {
										try {
											socket.Close();
										} catch (Exception e){
											
										}
										break;
									}
								} else {
									if(doLog){
										log("stc: Aborting read from socket: sessId="+sessId);
									}
									break;
								}
							} catch (Exception e){
								log("rtc: Error 1: "+e.Message);
								break;
							}
							
							if(doLog){
								log(" ");
							}
						}
						
						log("rtc: Receiver close, sessId="+sessId);
						if(other!=null){
							other.kill();
						}
						// Hanging up ends the caller's session and the other thread's blocked
						// NetBIOS receive.
						hangUp(lana, sessId);
						
						try {
							socket.Close();
						} catch (Exception e){
							
						}
						
					}
				} catch (Exception e){
					log("rtc: Error 2: "+e.Message);
				}
				
				threadCountS--;
				log("rtc: ThreadCountR: "+threadCountR);
				log("rtc: ThreadCountS: "+threadCountS);
				
			}
		}
		
		/// <summary>
		/// Writes to the console and, when the debug window exists, appends the line to it.
		/// </summary>
		public static void log(String msg){
			Console.WriteLine(msg);
			if(outputForm!=null){
				outputForm.addText(msg+"\r\n");
			}
		}
		
		/// <summary>
		/// Splits each argument at its first '=', so "server=a=b" gives key server and value "a=b";
		/// arguments without '=' are ignored, and a repeated key makes Hashtable.Add throw, which
		/// Main catches. Command names are case-sensitive. start needs netbiosname, server and
		/// port, stop and findName need netbiosname, and showlanas needs nothing; any failed check
		/// shows the usage and returns false.
		/// </summary>
		private static bool parseArgs(String[] args){

			bool argsValid = true;
			progArgs = new Hashtable();
			
			if(args!=null){
				
				foreach(String arg in args){
					if(arg.IndexOf("=")!=-1){
						String key = arg.Substring(0, arg.IndexOf("="));
						String val = arg.Substring(arg.IndexOf("=")+1);
						progArgs.Add(key, val);
					}
				}
				
			}
			
			if(progArgs.ContainsKey("command")){
				
				String cmd = (String) progArgs["command"];
				if(!cmd.Equals("start")
				   	&& !cmd.Equals("stop")
				   	&& !cmd.Equals("findName")
				   	&& !cmd.Equals("showlanas")
				   	){

					argsValid = false;
					printUsage();
						
					
				} else {
					if(cmd.Equals("start")){
						if(!progArgs.ContainsKey("netbiosname")
						   || !progArgs.ContainsKey("server")
						   || !progArgs.ContainsKey("port")){
							
							argsValid = false;
							printUsage();
						}
						
					} else if (cmd.Equals("stop")){
						if(!progArgs.ContainsKey("netbiosname")){
							
							argsValid = false;
							printUsage();
						}
					} else if(cmd.Equals("findName")){
						if(!progArgs.ContainsKey("netbiosname")){
							
							argsValid = false;
							printUsage();
						}
						
					}
				}
			} else {
					argsValid = false;
					printUsage();
			}
			

			return argsValid;
		}

		/// <summary>
		/// Shows the usage text in a modal dialog that blocks until closed.
		/// </summary>
		private static void printUsage(){
			String str = NetBiosBridge.header +
								"Wrong paramaters, usage: \r\n\r\n"+
								"NetBiosBridge.exe \r\n"+
								"  command=[start|stop|findName|showlanas]\r\n"+
								"  netbiosname=NAME FOR NETBIOS\r\n"+
								"  server=IP of velrito core CIFS Server\r\n"+
								"  port=port of velrito core CIFS Server\r\n"+
								"  [debug=true|false]\r\n";
			OutputForm of = new OutputForm();
			
			of.addText(str);
			of.ShowDialog();
		}
		
		private static byte[] getLanaNumbers(String usedLana){
			
			byte[] ret = new byte[0];
			
			NCB ncb = new NCB();
			ncb.ncb_command = NCBENUM;
			
			// Marshaled size of LanaEnum: one count byte plus 255 lana bytes, 256 in all.
			int size = Marshal.SizeOf(typeof(LanaEnum));
			IntPtr bufPtr = Marshal.AllocHGlobal(size);
			try {
				ncb.ncb_buffer = bufPtr;
				ncb.ncb_length = (ushort) size;
				
				NetBiosBridge.Netbios(ref ncb);
				
				// The buffer is read back before the return code is checked, but its contents are
				// used only on NRC_GOODRET; otherwise an empty array is returned.
				LanaEnum lenum = (LanaEnum) Marshal.PtrToStructure(ncb.ncb_buffer, typeof(LanaEnum));
				
				log("Lana-Enum: "+ncb.ncb_retcode+", "+lenum.length);
				if(ncb.ncb_retcode == NRC_GOODRET){
					
					if(usedLana==null){
						ret = new byte[lenum.length];
						
						for(int i=0;i<lenum.length;i++){
							log("Lana "+i+"="+lenum.lana[i]);
							ret[i] = lenum.lana[i];
						}
					} else {
						// With a specific lana the result always has one element; if the
						// enumeration does not list that number, the element stays 0. byte.Parse
						// throws for non-numeric values or values above 255.
						ret = new byte[1];
						byte usedLanaInt = byte.Parse(usedLana);
						for(int i=0;i<lenum.length;i++){
							if(usedLanaInt == lenum.lana[i]){
								log("Lana "+i+"="+lenum.lana[i]);
								ret[0] = lenum.lana[i];
								break;
							}
						}
					}
					
				}
				
				
			} finally {
				// Freed in finally, so the unmanaged buffer is released even when unmarshaling
				// throws.
				Marshal.FreeHGlobal(ncb.ncb_buffer);
			}
			return ret;
		}
		
		
		/// <summary>
		/// Issues NCBRESET for one adapter and logs any exception instead of throwing.
		/// </summary>
		private static void resetLana(byte lana){

			NCB ncb = new NCB();
			ncb.ncb_callname = System.Text.Encoding.Default.GetBytes("*".PadRight(NCB.NCBNAMSZ));
			ncb.ncb_name = System.Text.Encoding.Default.GetBytes("".PadRight(NCB.NCBNAMSZ));
			ncb.ncb_lana_num = lana;
			ncb.ncb_command = NCBRESET;

			try{
				NetBiosBridge.Netbios(ref ncb);
			} catch (Exception e){
				log("Error reseting lana: "+lana+": "+e.Message);
			}
		}
		
		/// <summary>
		/// The return code is not checked, so hanging up an already closed session has no effect on
		/// the caller.
		/// </summary>
		private static void hangUp(byte lana, byte sessId){
			NCB ncb = new NCB();
			ncb.ncb_command = NCBHANGUP;
			ncb.ncb_lana_num = lana;
			ncb.ncb_lsn = sessId;
			NetBiosBridge.Netbios(ref ncb);
		}
		
		/// <summary>
		/// OpenOrCreate does not truncate, but the content does not matter since the watcher only
		/// checks that the file exists. Each pass sleeps 100 ms for every other process whose name
		/// starts with netbiosbridge, whatever name it serves, and from pass 51 kills them; one
		/// lingering process is killed after about 5 seconds.
		/// </summary>
		private static void stopServer(String name){
			FileStream fs = new FileStream("NetBiosBridge_"+name+".stop", FileMode.OpenOrCreate);
			byte[] buf = System.Text.Encoding.ASCII.GetBytes("stop");
			fs.Write(buf, 0, buf.Length);
			fs.Close();
			
			int c = 0;
			
			Process[] pa;
			int curpid;
			bool stillFound;
			do {
				c++;
				pa = Process.GetProcesses();
				curpid = Process.GetCurrentProcess().Id;
				stillFound = false;
				for(int i=0;i<pa.Length;i++){
					if(pa[i].ProcessName.ToLower().StartsWith("netbiosbridge") && pa[i].Id!=curpid){
						stillFound = true;
						Thread.Sleep(TimeSpan.FromMilliseconds(100));
						
						if(c>50){
							pa[i].Kill();
							log("...Killed!");
						}
					}
				}
			} while (stillFound);
			
		}
		
		/// <summary>
		/// Called at start so a leftover file cannot stop the new instance at once, and by the
		/// watcher once the file has been seen.
		/// </summary>
		public static void cleanUp(String name){
			String fname = "NetBiosBridge_"+name+".stop";
			
			// when exists, delete
			if(File.Exists(fname)){
				File.Delete(fname);
			}
		}

		/// <summary>
		/// Sends NCBFINDNAME with a 4096-byte reply buffer; returns true only on NRC_GOODRET, and
		/// false on any other code or on an exception.
		/// </summary>
		private static bool findName(byte lana, String nbtName){
			bool ret = false;

			try{
				
				NCB ncb = new NCB();
				ncb.ncb_lana_num = lana;
				ncb.ncb_command = NCBFINDNAME;
				
				
				int size = 4096;
				IntPtr bufPtr = Marshal.AllocHGlobal(size);
				try {

					ncb.ncb_callname = System.Text.Encoding.ASCII.GetBytes(nbtName.PadRight(NCB.NCBNAMSZ));
					ncb.ncb_buffer = bufPtr;
					ncb.ncb_length = (ushort) size;
					NetBiosBridge.Netbios(ref ncb);
					log("findName on lana "+lana+": ret: "+ncb.ncb_retcode);
					
					if(ncb.ncb_retcode == NRC_GOODRET){
						// found!
						ret = true;
					} else {
						ret = false;
					}
					
				} finally {
					Marshal.FreeHGlobal(bufPtr);
				}
			} catch (Exception e){
				log("Error reseting lana: "+lana+": "+e.Message);
			}
			return ret;
		}
		
		/// <summary>
		/// Registers the name as unique on one adapter; any non-good code, such as a duplicate name
		/// or a full name table, returns false.
		/// </summary>
		private static bool addNameToLana(byte lana, String ntbName){
			bool ret = false;
			try {
				NCB ncb = new NCB();
				ncb.ncb_command = NCBADDNAME;
				ncb.ncb_lana_num = lana;
				ncb.ncb_name = System.Text.Encoding.ASCII.GetBytes(ntbName.PadRight(NCB.NCBNAMSZ));
				
				NetBiosBridge.Netbios(ref ncb);
				
				log("AddName \""+ntbName+"\" on lana "+lana+": "+ncb.ncb_retcode);
				ret = ncb.ncb_retcode == NRC_GOODRET;
			} catch(Exception e){
				
				log("Error adding name to lana "+lana+": "+e.Message);
				
			}
			return ret;
		}
		
		/// <summary>
		/// Receive and send timeouts of 0 mean no timeout, so the call blocks until data arrives or
		/// the session ends; the receive is limited to 40000 bytes.
		/// </summary>
		private static int readDataFromNCB(byte lana, byte sessId, out byte[] buffer, int pos){
			
			buffer = new byte[0];
			
			int READ_LEN = 40000;
			
			NCB ncb = new NCB();

			ncb.ncb_command = NCBRECV;
			ncb.ncb_lana_num = lana;
			ncb.ncb_lsn = sessId;
			ncb.ncb_rto = 0;
			ncb.ncb_sto = 0;
			
			
			int recv = 0;
			
			IntPtr bufPtr = Marshal.AllocHGlobal(READ_LEN);
			try {
				ncb.ncb_buffer = bufPtr;
				ncb.ncb_length = (ushort) READ_LEN;
				
				if(doLog){
					log("rtc: Begin Read from NTB, sessId="+sessId);
				}
				NetBiosBridge.Netbios(ref ncb);

				if (ncb.ncb_retcode == NRC_GOODRET){
					// On success the driver overwrites ncb_length with the number of bytes
					// received, which is copied after four leading bytes kept for the frame
					// header.
					recv = ncb.ncb_length;
					buffer = new byte[recv+4];
					Marshal.Copy(bufPtr, buffer, 4, recv);
				}				
				
			} finally {
				Marshal.FreeHGlobal(bufPtr);
			}
			
			// Every non-good code becomes -1, and buffer stays an empty array.
			if (ncb.ncb_retcode != NRC_GOODRET){
				if(doLog){
					log("rtc: NBT Read Error: ret="+ncb.ncb_retcode+", aborting, sessId="+sessId);
				}
				return -1;
			}
			
			if(doLog){
				log(" rtc: Read from nbt: amount="+recv+", ret="+ncb.ncb_retcode+", sessId="+sessId);
			}
			
			
			return recv;
		}
		
		/// <summary>
		/// Copies the bytes into unmanaged memory for a blocking NCBSEND and returns the driver's
		/// return code; the memory is freed in finally.
		/// </summary>
		private static byte sendDataToNCB(byte lana, byte sessId, byte[] buffer, int start, int len){
			NCB ncb = new NCB();
			
			ncb.ncb_command = NetBiosBridge.NCBSEND;
			ncb.ncb_lana_num = lana;
			ncb.ncb_lsn = sessId;
			ncb.ncb_rto = 0;
			ncb.ncb_sto = 0;
			
			IntPtr bufPtr = Marshal.AllocHGlobal(len);
			try {
				Marshal.Copy(buffer, start, bufPtr, len);
		
				ncb.ncb_buffer = bufPtr;
				ncb.ncb_length = (ushort) len;
		
				NetBiosBridge.Netbios(ref ncb);
				
			} finally {
				Marshal.FreeHGlobal(bufPtr);
			}
			
			return ncb.ncb_retcode;
		}
		
		/// <summary>
		/// Matches the NcbPostHandler signature; its body is empty.
		/// </summary>
		public static void ListenCallback(ref NCB ncb){
		}
	}
}

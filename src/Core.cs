/*
 * Asks an NTP server over UDP for the time, checks the reply and turns it into a Sample holding
 * clock offset, round-trip delay and the corrected UTC time. Clock.Apply then sets the Windows
 * clock from that Sample, adding the time that has passed since the measurement, and refuses
 * Samples older than ten seconds. Preferences saves the server, sync interval and last result as
 * XML, and falls back to an older text file when no XML file exists yet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml.Serialization;

class Sample { public double Offset, Delay; public DateTime Target; public Stopwatch Age; }

static class Ntp {
static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
public static void Stamp(byte[] b, int p, DateTime t) {
 // The upper 32 bits hold whole seconds since 1900 and the lower 32 hold the fraction times 2^32,
 // so 0.5 s becomes 0x80000000; the loop writes the value big-endian.
 double s=(t-Epoch).TotalSeconds; ulong v=((ulong)s<<32)|(uint)((s-Math.Floor(s))*4294967296.0);
 for(int i=7;i>=0;i--){ b[p+i]=(byte)v; v>>=8; }
}
public static DateTime Read(byte[] b, int p, DateTime near) {
 uint s=0,f=0; for(int i=0;i<4;i++){ s=(s<<8)|b[p+i]; f=(f<<8)|b[p+4+i]; }
 double r = s + f/4294967296.0;
 // NTP seconds wrap every 2^32 seconds, so r is moved by whole wraps until it lies closest to the
 // reference time.
 r += Math.Round(((near - Epoch).TotalSeconds - r)/4294967296.0)*4294967296.0;
 return Epoch.AddSeconds(r);
}
public static Sample Parse(byte[] request, byte[] response, DateTime t1, DateTime t4) {
 if(response.Length<48) throw new Exception("Risposta NTP incompleta.");
 int version=(response[0]>>3)&7;
 // The reply must be in server mode (4), use version 3 or 4, not carry leap indicator 3, and have
 // a stratum from 1 to 15.
 if((response[0]&7)!=4 || version<3 || version>4 || response[0]>>6==3 || response[1]<1 || response[1]>15)
 throw new Exception("Server NTP non sincronizzato o risposta non valida.");
 // The origin timestamp in the reply must repeat the transmit timestamp this request sent.
 for(int i=0;i<8;i++) if(request[40+i]!=response[24+i]) throw new Exception("Risposta NTP non corrispondente alla richiesta.");
 bool zero=true; for(int i=40;i<48;i++) if(response[i]!=0) zero=false;
 if(zero) throw new Exception("Timestamp NTP assente.");
 DateTime rcv=Read(response,32,t1), xmt=Read(response,40,t1);
 // Round trip minus server hold time: for example 40 ms total with 2 ms at the server gives 38 ms.
 double delay=(t4-t1).TotalMilliseconds - (xmt-rcv).TotalMilliseconds;
 if(xmt<rcv || delay<-2 || delay>2000) throw new Exception("Ritardo di rete eccessivo o timestamp incoerenti.");
 // For example, rcv-t1 = 25 ms and xmt-t4 = 15 ms give an offset of 20 ms.
 double offset=((rcv-t1).TotalMilliseconds+(xmt-t4).TotalMilliseconds)/2;
 // Target is the corrected time at t4, and Age starts here so Apply can move it forward.
 return new Sample{Offset=offset,Delay=Math.Max(0,delay),Target=t4.AddMilliseconds(offset),Age=Stopwatch.StartNew()};
}
public static Sample Query(string host) {
 var addrs=Dns.GetHostAddressesAsync(host); if(!addrs.Wait(5000)) throw new Exception("Risoluzione del server scaduta.");
 Exception last=null;
 foreach(var ip in addrs.Result){ if(ip.AddressFamily!=AddressFamily.InterNetwork) continue;
 try{
  using(var u=new UdpClient(AddressFamily.InterNetwork)){
   u.Client.ReceiveTimeout=2500; u.Client.SendTimeout=2500; u.Connect(ip,123);
   // The first byte sets NTP version 4 and client mode.
   var req=new byte[48]; req[0]=0x23; DateTime t1=DateTime.UtcNow; Stamp(req,40,t1);
   var w=Stopwatch.StartNew(); u.Send(req,req.Length); IPEndPoint from=null;
   var resp=u.Receive(ref from); DateTime t4=DateTime.UtcNow;
   // The wall clock and the stopwatch should agree over the exchange. A gap above 100 ms means the
   // system time was changed in between.
   if(Math.Abs((t4-t1).TotalMilliseconds-w.Elapsed.TotalMilliseconds)>100) throw new Exception("L'orologio è cambiato durante la misura. Riprovare.");
   return Parse(req,resp,t1,t4);
  }
 }catch(Exception ex){ last=ex; break; } }
 // Reached when no IPv4 address was returned or the attempt failed. The last error is kept as the
 // inner exception.
 throw new Exception("Server non raggiungibile: "+host+". Verificare Internet e UDP 123.",last);
}
}

static class Clock {
 public static bool Admin { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }

 [DllImport("kernel32.dll",SetLastError=true)]
 static extern bool SetSystemTime(ref SystemTime value);
 [StructLayout(LayoutKind.Sequential)]
 struct SystemTime { public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; }

 public static void Apply(Sample sample) {
  if(sample.Age.Elapsed.TotalSeconds>10) throw new Exception("Misura scaduta: ripetere la sincronizzazione.");
  // Target is UTC, which SetSystemTime expects.
  DateTime global=sample.Target+sample.Age.Elapsed;
  var t=new SystemTime{Year=(ushort)global.Year,Month=(ushort)global.Month,Day=(ushort)global.Day,
   Hour=(ushort)global.Hour,Minute=(ushort)global.Minute,Second=(ushort)global.Second,Milliseconds=(ushort)global.Millisecond};
  if(!SetSystemTime(ref t)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
 }
}

public class Preferences {
 public static string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PritenorClub-Clock-Sync");
 static string FileName{get{return Path.Combine(Folder,"preferences.xml");}}
 public string Server="time.cloudflare.com", LastSyncUtc="", LastServer="";
 public int Minutes=15;
 public bool Automatic;
 public double LastOffset;

 public static Preferences Load(){
  // An existing XML file is used as it is, and the legacy file is ignored.
  if(File.Exists(FileName)){ using(var f=File.OpenRead(FileName))return (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(f);}
  var p=new Preferences();
  var legacy=Path.Combine(Folder,"settings.txt");
  if(File.Exists(legacy)){ var lines=File.ReadAllLines(legacy); if(lines.Length>0&&!string.IsNullOrWhiteSpace(lines[0]))p.Server=lines[0];
   // Minutes is clamped to 5..1440, so a stored 2 becomes 5.
   int m; if(lines.Length>1&&int.TryParse(lines[1],out m))p.Minutes=Math.Max(5,Math.Min(1440,m)); }
  return p;
 }
 public void Save(){
  Directory.CreateDirectory(Folder); string tmp=FileName+".tmp";
  using(var f=File.Create(tmp))new XmlSerializer(typeof(Preferences)).Serialize(f,this);
  // Writing to a temporary file first keeps the previous preferences whole if serialization fails
  // partway.
  if(File.Exists(FileName))File.Replace(tmp,FileName,null); else File.Move(tmp,FileName);
 }
}

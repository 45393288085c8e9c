/*
 * Lists every present device that is USB or sits below a USB device in the device tree, shows its
 * health in a right-to-left window, and offers at most one repair per device. Native reads
 * SetupAPI and configuration manager data into Device records. Engine picks a repair from each
 * record, checks it again against a fresh scan, and then runs either a local driver install or
 * pnputil. MainWindow fills the list from Native.Scan and enables its repair button through
 * Engine.ActionFor. After a repair it polls Engine.WaitHealthy before it scans again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// One scanned device node. Code is the configuration manager problem code, or -1 when the status
/// query failed, and Flags holds the node status bits.
/// </summary>
internal sealed class Device{
 public string Id,Name,Kind,Service,DriverKey;public int Code;public uint Flags;public bool Leaf;
 public bool Known{get{return Code>=0;}}
 /// <summary>
 /// Flag 8 (0x8) is DN_STARTED, so a zero problem code alone is not enough to count as healthy.
 /// </summary>
 public bool Healthy{get{return Code==0 && (Flags&8)!=0 && !UnknownIdentity;}}
 /// <summary>
 /// An id with a descriptor failure marker or vendor id 0000 means the device never identified
 /// itself, so it can never count as healthy or get a local driver install.
 /// </summary>
 public bool UnknownIdentity{get{return Id.IndexOf("DEVICE_DESCRIPTOR_FAILURE",StringComparison.OrdinalIgnoreCase)>=0 || Id.IndexOf("VID_0000",StringComparison.OrdinalIgnoreCase)>=0;}}
 /// <summary>
 /// Kind is compared case-sensitively, while the service checks ignore case; infrastructure nodes
 /// are never offered an enable or restart.
 /// </summary>
 public bool Infrastructure{get{return Kind=="USB" || Service.IndexOf("hub",StringComparison.OrdinalIgnoreCase)>=0 || Service.Equals("usbccgp",StringComparison.OrdinalIgnoreCase);}}
 /// <summary>
 /// Only childless USB-enumerated nodes of these classes qualify, which keeps enable and restart
 /// away from parents whose children would go down with them.
 /// </summary>
 public bool Peripheral{get{return Leaf && Id.StartsWith("USB\\",StringComparison.OrdinalIgnoreCase) && !Infrastructure && new[]{"Camera","Image","Printer","WPD","PrintQueue"}.Contains(Kind,StringComparer.OrdinalIgnoreCase);}}
 /// <summary>
 /// Checks run in this order: a positive problem code first, then healthy, then -1 (status
 /// unreadable), and last a zero code on a node that is not started or not identified.
 /// </summary>
 public string State{get{return Code>0?"תקלה "+Code+" · "+Engine.Reason(Code):Healthy?"מזוהה ופעיל":Code<0?"מצב לא זמין":"מזוהה · פעילות לא אומתה";}}
}
internal static class Native{
 [DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr SetupDiGetClassDevsW(IntPtr guid,string enumerator,IntPtr owner,uint flags);
 [DllImport("setupapi.dll",SetLastError=true)] static extern bool SetupDiEnumDeviceInfo(IntPtr set,uint index,ref Info info);
 [DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set,ref Info info,uint prop,out uint type,byte[] data,uint cap,out uint required);
 [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
 [DllImport("cfgmgr32.dll",CharSet=CharSet.Unicode)] static extern uint CM_Get_Device_IDW(uint node,StringBuilder id,int len,uint flags);
 [DllImport("cfgmgr32.dll")] static extern uint CM_Get_DevNode_Status(out uint flags,out uint problem,uint node,uint reserved);
 [DllImport("cfgmgr32.dll")] static extern uint CM_Get_Parent(out uint parent,uint node,uint reserved);
 [DllImport("cfgmgr32.dll")] static extern uint CM_Get_Child(out uint child,uint node,uint reserved);
 [DllImport("cfgmgr32.dll",CharSet=CharSet.Unicode)] static extern uint CM_Locate_DevNodeW(out uint node,string id,uint flags);
 [DllImport("cfgmgr32.dll")] static extern uint CM_Reenumerate_DevNode(uint node,uint flags);
 [DllImport("setupapi.dll",SetLastError=true)] static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr cls,IntPtr owner);
 [DllImport("setupapi.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool SetupDiOpenDeviceInfoW(IntPtr set,string id,IntPtr owner,uint flags,ref Info dev);
 [DllImport("newdev.dll",SetLastError=true)] static extern bool DiInstallDevice(IntPtr owner,IntPtr set,ref Info dev,IntPtr driver,uint flags,out bool reboot);
 [StructLayout(LayoutKind.Sequential)] internal struct Info{internal uint Size;internal Guid Class;internal uint Node;internal UIntPtr Reserved;}
 /// <summary>
 /// Reopens the device by id and refuses to install unless it still reports problem 28 and has no
 /// driver key (property 9, SPDRP_DRIVER). Passing no driver lets DiInstallDevice choose one. It
 /// returns 3010 when a reboot is needed and 0 otherwise.
 /// </summary>
 internal static int InstallLocal(Device target){
  IntPtr set=SetupDiCreateDeviceInfoList(IntPtr.Zero,IntPtr.Zero);if(set==new IntPtr(-1))throw new Win32Exception();
  try{Info d=new Info();d.Size=(uint)Marshal.SizeOf(typeof(Info));if(!SetupDiOpenDeviceInfoW(set,target.Id,IntPtr.Zero,0,ref d))throw new Win32Exception();
   uint f,p;if(CM_Get_DevNode_Status(out f,out p,d.Node,0)!=0||p!=28||Prop(set,ref d,9)!="")throw new InvalidOperationException("מצב מנהל ההתקן השתנה. יש לסרוק מחדש.");
   bool reboot;if(!DiInstallDevice(IntPtr.Zero,set,ref d,IntPtr.Zero,0,out reboot))throw new Win32Exception();return reboot?3010:0;}
  finally{SetupDiDestroyDeviceInfoList(set);}}
 /// <summary>
 /// A null id locates the root node, and reenumerating it makes Windows look for new hardware
 /// across the whole tree; the result code is 0 on success.
 /// </summary>
 internal static int Rescan(){uint node;uint r=CM_Locate_DevNodeW(out node,null,0);return (int)(r==0?CM_Reenumerate_DevNode(node,0):r);}
 /// <summary>
 /// Uses a fixed 8192-byte buffer and decodes only the `need` bytes as UTF-16. Any failure,
 /// including a missing or larger property, gives "".
 /// </summary>
 static string Prop(IntPtr set,ref Info d,uint p){uint type,need;byte[] b=new byte[8192];return SetupDiGetDeviceRegistryPropertyW(set,ref d,p,out type,b,(uint)b.Length,out need)?Encoding.Unicode.GetString(b,0,(int)need).TrimEnd('\0'):"";}
 /// <summary>
 /// Returns "" when the id cannot be read, and Scan skips such nodes.
 /// </summary>
 static string Id(uint node){StringBuilder b=new StringBuilder(512);return CM_Get_Device_IDW(node,b,b.Capacity,0)==0?b.ToString():"";}
 static bool IsUsb(string id){return id.StartsWith("USB\\",StringComparison.OrdinalIgnoreCase) || id.StartsWith("USBSTOR\\",StringComparison.OrdinalIgnoreCase);}
 internal static List<Device> Scan(){
  // Flags 6 are DIGCF_PRESENT | DIGCF_ALLCLASSES: connected devices of every setup class.
  List<Device> ans=new List<Device>();IntPtr set=SetupDiGetClassDevsW(IntPtr.Zero,null,IntPtr.Zero,6);
  if(set==new IntPtr(-1))throw new Win32Exception();
  try{for(uint i=0;;i++){Info d=new Info();d.Size=(uint)Marshal.SizeOf(typeof(Info));
    // Error 259 (ERROR_NO_MORE_ITEMS) is the normal end of the enumeration; any other error aborts
    // the scan.
    if(!SetupDiEnumDeviceInfo(set,i,ref d)){int e=Marshal.GetLastWin32Error();if(e==259)break;throw new Win32Exception(e);}
    // The GUID is the USB setup class, so USB devices whose ids use another enumerator still
    // count.
    string id=Id(d.Node);if(id=="")continue;bool usb=IsUsb(id) || d.Class==new Guid("36fc9e60-c465-11cf-8056-444553540000");
    { uint node=d.Node,parent;int guard=0;while(!usb && guard++<24 && CM_Get_Parent(out parent,node,0)==0){node=parent;usb=IsUsb(Id(parent));}}
    // A device that is not USB itself is kept when an ancestor up to 24 levels up is USB, such as
    // a function below a composite device.
    if(!usb)continue;
    // When the status call fails, problem is not trusted: Code becomes (int)uint.MaxValue, which
    // is -1.
    uint flags,problem;uint rs=CM_Get_DevNode_Status(out flags,out problem,d.Node,0);
    // The friendly name (12) comes first and the device description (0) is the fallback.
    string name=Prop(set,ref d,12);if(name=="")name=Prop(set,ref d,0);
    // Properties 7 and 4 are class and service. Leaf is true when CM_Get_Child returns 13
    // (CR_NO_SUCH_DEVNODE), meaning the node has no child.
    uint child;ans.Add(new Device{Id=id,Name=name==""?"התקן ללא שם":name,Kind=Prop(set,ref d,7),Service=Prop(set,ref d,4),DriverKey=Prop(set,ref d,9),
      Flags=flags,Code=(int)(rs==0?problem:uint.MaxValue),Leaf=CM_Get_Child(out child,d.Node,0)==13});}
  }finally{SetupDiDestroyDeviceInfoList(set);}return ans;}
}
internal static class Engine{
 /// <summary>
 /// Maps configuration manager problem codes to user text; unlisted codes get a generic message.
 /// </summary>
 internal static string Reason(int c){switch(c){case 10:return "ההתקן לא הצליח להתחיל";case 12:return "התנגשות במשאבים";case 14:return "נדרשת הפעלה מחדש של המחשב";case 19:return "בעיה בתצורת מנהל ההתקן";
   case 22:return "ההתקן מושבת";case 28:return "חסר מנהל התקן";case 31:case 39:return "טעינת מנהל ההתקן נכשלה";case 43:return "ההתקן דיווח על תקלה";case 52:return "בעיה באימות חתימת מנהל ההתקן";default:return "Windows מדווח על תקלה בהתקן";}}
 /// <summary>
 /// A local install needs a childless USB\VID_ node with problem 28, a known identity, no driver
 /// key and no infrastructure role. Only peripherals get the pnputil switches: 22 maps to enable,
 /// and 10, 31 and 43 map to restart.
 /// </summary>
 internal static string ActionFor(Device d){
  if(d.Code==28 && d.Leaf && d.Id.StartsWith(@"USB\VID_",StringComparison.OrdinalIgnoreCase) && !d.UnknownIdentity && String.IsNullOrEmpty(d.DriverKey) && !d.Infrastructure)
   return "local-driver";
  if(!d.Peripheral)return "";
  switch(d.Code){case 22:return "/enable-device";case 10:case 31:case 43:return "/restart-device";default:return "";}}
 internal static int Act(Device d,string action){
  // A quote in the id would break the quoted pnputil argument built below, so such ids are
  // refused.
  if(ActionFor(d)!=action || action=="" || d.Id.Contains("\""))throw new InvalidOperationException("הפעולה אינה מתאימה למצב ההתקן");
  // The selected record may be stale, so the action is checked again against a fresh scan before
  // anything runs.
  Device current=Native.Scan().Find(x=>String.Equals(x.Id,d.Id,StringComparison.OrdinalIgnoreCase));
  if(current==null || ActionFor(current)!=action)throw new InvalidOperationException("מצב ההתקן השתנה. יש לסרוק מחדש.");
  if(action=="local-driver")return Native.InstallLocal(current);
  // A 32-bit process on 64-bit Windows must use Sysnative, because its System32 path is redirected
  // to the 32-bit folder.
  string sys=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess?"Sysnative":"System32");
  using(Process p=Process.Start(new ProcessStartInfo(Path.Combine(sys,"pnputil.exe"),action+" \""+d.Id+"\""){UseShellExecute=false,CreateNoWindow=true})){
   // The exit code goes back unchanged, so Fix reports any nonzero value as a failure unless it is
   // 3010.
   if(!p.WaitForExit(30000))throw new TimeoutException("Windows ממשיך בפעולה. יש לבצע בדיקה נוספת מאוחר יותר.");return p.ExitCode;}}
 internal static Device Find(IEnumerable<Device> devices,string id){return devices.FirstOrDefault(x=>String.Equals(x.Id,id,StringComparison.OrdinalIgnoreCase));}
 /// <summary>
 /// Both snapshots must be present and healthy and carry the requested id.
 /// </summary>
 internal static bool Verified(Device first,Device second,string id){
  return first!=null && second!=null && first.Healthy && second.Healthy && String.Equals(first.Id,id,StringComparison.OrdinalIgnoreCase) && String.Equals(second.Id,id,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Healthy means two scans in a row. Scans run 850 ms apart, and there are at most five, so the
 /// earliest true comes after about 1.7 s and false comes after about 4.25 s.
 /// </summary>
 internal static bool WaitHealthy(string id){
  Device previous=null;
  for(int i=0;i<5;i++){
   System.Threading.Thread.Sleep(850);Device current=Find(Native.Scan(),id);
   if(Verified(previous,current,id))return true;
   previous=current;
  }
  return false;
 }
}
internal sealed class MainWindow:Form{
 internal readonly ListView List=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false};
 internal readonly Button ScanButton=new Button{Text="סריקה מחדש",AutoSize=true},FixButton=new Button{Text="תיקון",AutoSize=true,Enabled=false};
 internal MainWindow(){
  Text="בדיקת התקני USB";RightToLeft=RightToLeft.Yes;RightToLeftLayout=true;Size=new Size(900,420);
  List.Columns.Add("שם",260);List.Columns.Add("מצב",300);List.Columns.Add("מזהה",300);
  FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true};bar.Controls.AddRange(new Control[]{ScanButton,FixButton});Controls.AddRange(new Control[]{List,bar});
  // The scan button asks Windows to re-enumerate before reading the list again.
  Load+=delegate{Safely(Fill);};ScanButton.Click+=delegate{Safely(()=>{Native.Rescan();Fill();});};FixButton.Click+=delegate{Fix();};
  List.SelectedIndexChanged+=delegate{Pick();};}
 Device Selected{get{return List.SelectedItems.Count==0?null:(Device)List.SelectedItems[0].Tag;}}
 /// <summary>
 /// Fix is enabled only when the selected device has an action, and its label names that action.
 /// </summary>
 void Pick(){string a=Selected==null?"":Engine.ActionFor(Selected);FixButton.Enabled=a!="";
  FixButton.Text=a=="local-driver"?"התקנת מנהל התקן מקומי":a=="/enable-device"?"הפעלת ההתקן":a=="/restart-device"?"הפעלה מחדש של ההתקן":"תיקון";}
 /// <summary>
 /// Clearing the items drops the selection, so Pick leaves the Fix button disabled.
 /// </summary>
 void Fill(){List.Items.Clear();foreach(Device d in Native.Scan())List.Items.Add(new ListViewItem(new[]{d.Name,d.State,d.Id}){Tag=d});Pick();}
 void Fix(){
  // A result of 3010 means a reboot, any other nonzero value is a failure, and 0 is trusted only
  // after WaitHealthy confirms it.
  Device d=Selected;Safely(()=>{int r=Engine.Act(d,Engine.ActionFor(d));
   Tell(r==3010?"התיקון הותקן. יש להפעיל מחדש את המחשב.":r!=0?"התיקון נכשל (קוד "+r+").":Engine.WaitHealthy(d.Id)?"ההתקן תוקן ואומת כפעיל.":"לא ניתן לאמת שההתקן פעיל.");});
  // The refill runs in its own Safely, so the list is refreshed even when the repair threw.
  Safely(Fill);}
 // The exceptions of Engine and Native carry texts written for the user.
 void Safely(Action a){try{a();}catch(Exception e) when(e is InvalidOperationException || e is TimeoutException || e is Win32Exception){Tell(e.Message);}}
 /// <summary>
 /// RtlReading and RightAlign make the message box match the window's right-to-left layout.
 /// </summary>
 void Tell(string s){MessageBox.Show(this,s,Text,MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1,MessageBoxOptions.RtlReading|MessageBoxOptions.RightAlign);}
 /// <summary>
 /// Windows Forms needs a single-threaded apartment on the UI thread.
 /// </summary>
 [STAThread] static void Main(){Application.EnableVisualStyles();Application.Run(new MainWindow());}
}

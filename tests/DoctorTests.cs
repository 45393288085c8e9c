/*
 * Exercises device scanning, fix selection, the fix actions and the main window against a
 * tab-separated device tree file written to a temp path. Each scenario calls Tree first, which
 * writes the file and points the DEVICES variable and the working directory at it and at the stubs
 * folder. Then it drives Native, Engine or MainWindow and checks the ids, states and refusal
 * messages they produce. The last four tests build Device objects with Dev instead, so they need
 * no tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// One class, so that xunit runs these one after another: they share DEVICES and the working directory.
public class DoctorTests{
 const string Camera=@"USB\VID_046D&PID_0825\1",Printer=@"USB\VID_03F0&PID_2B17\2",Nic=@"USB\VID_0BDA&PID_8179\3";
 static readonly string[] Listed={@"PCI\VEN_8086\0",@"USB\ROOT_HUB30\0",@"HID\VID_046D\0"};
 /// <summary>
 /// One tree line: parent, id, a class GUID chosen by whether kind is USB, an empty field, the id
 /// again as the name, kind, service, driver key, flags and problem code.
 /// </summary>
 static string Node(int parent,string id,string kind,string service,string key,int flags,int problem){
  return parent+"\t"+id+"\t"+(kind=="USB"?"36fc9e60-c465-11cf-8056-444553540000":"4d36e97d-e325-11ce-bfc1-08002be10318")+"\t\t"+id+"\t"+kind+"\t"+service+"\t"+key+"\t"+flags+"\t"+problem;}
 static readonly string CameraNode=Node(4,Camera,"Camera","usbvideo","k",1026,22),PrinterNode=Node(4,Printer,"Printer","usbprint","k",1026,43),NicNode=Node(4,Nic,"Net","","",1024,28);
 // The root, a bridge that is not USB, a USB host controller, its hub and a HID node under the hub come first; the nodes given follow.
 static string Tree(params string[] nodes){
  string path=Path.Combine(Path.GetTempPath(),Guid.NewGuid()+".txt");
  File.WriteAllLines(path,new[]{Node(0,@"HTREE\ROOT\0","System","","",10,0),Node(1,@"ACPI\PNP0A08\0","System","pci","k",10,0),Node(2,Listed[0],"USB","USBXHCI","k",10,0),Node(3,Listed[1],"USB","USBHUB3","k",10,0),Node(4,Listed[2],"HIDClass","HidUsb","k",10,0)}.Concat(nodes));
  // The working directory goes to the stubs folder four levels above the build output, so each
  // test that scans must call Tree first.
  Environment.SetEnvironmentVariable("DEVICES",path);Environment.CurrentDirectory=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../stubs");return path;}
 /// <summary>
 /// The default flags of 8 make a healthy device when code is 0, while 2 does not, as the Healthy
 /// test shows.
 /// </summary>
 static Device Dev(string id,string kind,string service,string key,int code,uint flags=8){return new Device{Id=id,Kind=kind,Service=service,DriverKey=key,Code=code,Flags=flags,Leaf=true};}
 /// <summary>
 /// Passes only if act throws InvalidOperationException whose message equals the given text
 /// exactly.
 /// </summary>
 static void Refused(string message,Func<int> act){Assert.Equal(message,Assert.Throws<InvalidOperationException>(()=>act()).Message);}

 [Fact] public void ScanListsUsbDevicesAndTheirDescendants(){
  Tree(CameraNode,NicNode);var all=Native.Scan();
  // The root and the ACPI bridge are left out, so the list starts at the USB host controller.
  Assert.Equal(Listed.Concat(new[]{Camera,Nic}),all.Select(d=>d.Id));
  Assert.False(all[1].Leaf);Assert.True(all[3].Leaf);Assert.Equal(22,all[3].Code);Assert.Equal(Nic,all[4].Name);
  Assert.Equal("מזוהה ופעיל",all[2].State);Assert.Equal("תקלה 22 · ההתקן מושבת",all[3].State);}
 [Fact] public void RescanSeesANodeAddedToTheTree(){
  // Scan rereads the file, so a node appended after the first scan shows up in the next one.
  string path=Tree();Assert.Equal(3,Native.Scan().Count);File.AppendAllLines(path,new[]{CameraNode});
  Assert.Equal(0,Native.Rescan());Assert.Equal(4,Native.Scan().Count);}
 [Fact] public void InstallsALocalDriverForADeviceThatLacksOne(){
  Tree(NicNode);Assert.Equal(0,Engine.Act(Engine.Find(Native.Scan(),Nic),"local-driver"));Assert.True(Engine.WaitHealthy(Nic));}
 [Fact] public void EnablesACameraAndRestartsAPrinterThroughPnputil(){
  Tree(CameraNode,PrinterNode);var all=Native.Scan();
  Assert.Equal(0,Engine.Act(Engine.Find(all,Camera),"/enable-device"));Assert.Equal(0,Engine.Act(Engine.Find(all,Printer),"/restart-device"));
  Assert.True(Engine.WaitHealthy(Camera));Assert.True(Engine.WaitHealthy(Printer));}
 [Fact] public void WindowListsTheDevicesAndOffersOnlyAFixThatApplies(){
  Tree(CameraNode);
  using(MainWindow w=new MainWindow()){w.Show();
   Assert.Equal(Listed.Concat(new[]{Camera}),w.List.Items.Cast<ListViewItem>().Select(i=>i.SubItems[2].Text));
   // Row 3 is the camera with problem 22, so enabling is offered; row 1, the hub, has no fix.
   w.List.Items[3].Selected=true;Assert.True(w.FixButton.Enabled);Assert.Equal("הפעלת ההתקן",w.FixButton.Text);
   w.List.Items[1].Selected=true;Assert.False(w.FixButton.Enabled);}}

 [Fact] public void ActionForOffersAFixOnlyWhereItApplies(){
  Assert.Equal("local-driver",Engine.ActionFor(Dev(Nic,"Net","","",28)));
  // A driver key that is already set rules out a local driver install even with problem 28.
  Assert.Equal("",Engine.ActionFor(Dev(Nic,"Net","",@"{k}\0000",28)));
  Assert.Equal("",Engine.ActionFor(Dev(@"USB\VID_05E3&PID_0608\4","USB","usbhub","",28)));
  Assert.Equal("",Engine.ActionFor(Dev(@"USB\VID_0000&PID_0002\5","Net","","",28)));
  Assert.Equal("",Engine.ActionFor(Dev(@"USB\VID_1234&PID_0001\6","HIDClass","HidUsb","k",22)));}
 [Fact] public void HealthyWantsDnStartedAndAKnownIdentity(){
  Assert.True(Dev(Camera,"Camera","usbvideo","k",0).Healthy);Assert.False(Dev(Camera,"Camera","usbvideo","k",0,2).Healthy);
  // An id with VID_0000 is unhealthy even with code 0 and the default flags.
  Assert.False(Dev(@"USB\VID_0000&PID_0002\5","USB","","",0).Healthy);}
 [Fact] public void ActRefusesAnActionThatDoesNotFitAQuotedIdAndAChangedState(){
  // The second added node has the camera id plus a quote, so all[3] is the camera and all[4] is
  // the quoted one.
  string path=Tree(CameraNode,Node(4,Camera+"\"","Camera","usbvideo","k",1026,22));var all=Native.Scan();
  Refused("הפעולה אינה מתאימה למצב ההתקן",()=>Engine.Act(all[3],"/restart-device"));
  Refused("הפעולה אינה מתאימה למצב ההתקן",()=>Engine.Act(all[4],"/enable-device"));
  // Both camera lines become started with code 0 while all[3] still holds code 22, so Act must
  // reread and refuse.
  File.WriteAllText(path,File.ReadAllText(path).Replace("1026\t22","1034\t0"));
  Refused("מצב ההתקן השתנה. יש לסרוק מחדש.",()=>Engine.Act(all[3],"/enable-device"));}
 [Fact] public void InstallLocalRefusesANodeNoLongerMissingItsDriver(){
  // Problem 28 becomes 10 after the scan, so InstallLocal must recheck the node before installing.
  string path=Tree(NicNode);Device nic=Engine.Find(Native.Scan(),Nic);File.WriteAllText(path,File.ReadAllText(path).Replace("1024\t28","1024\t10"));
  Refused("מצב מנהל ההתקן השתנה. יש לסרוק מחדש.",()=>Native.InstallLocal(nic));}
 [Fact] public void VerifiedWantsTwoHealthyScansOfTheSameId(){
  Device ok=Dev(Camera,"Camera","usbvideo","k",0),other=Dev(Printer,"Printer","usbprint","k",0);
  // Both scans must be present and healthy, and both must match the given id.
  Assert.True(Engine.Verified(ok,ok,Camera));Assert.False(Engine.Verified(null,ok,Camera));Assert.False(Engine.Verified(Dev(Camera,"Camera","usbvideo","k",43),ok,Camera));
  Assert.False(Engine.Verified(other,ok,Camera));Assert.False(Engine.Verified(ok,other,Camera));}
}

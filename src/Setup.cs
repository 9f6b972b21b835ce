/*
 * Checks a packaged bundle against its JSON manifest, copies it into a new per-user folder under
 * LocalAppData\Programs, and can then start the bundled Python setup script. Verify reads the
 * manifest, checks each entry's path, size and SHA-256, requires a fixed set of runtime and
 * release files, and rejects any undeclared file under payload, returning a Bundle. Install takes
 * that Bundle, validates the target again, copies each file without overwriting, and re-hashes
 * each copy. SetupForm runs verification and copying on a background worker and blocks closing
 * while it runs, and Main either shows the form or, with --verify-only, prints a JSON summary.
 * Paths are checked component by component for reparse points before files are hashed, read or
 * copied.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DralaNix {
/// <summary>
/// One manifest row: Path is a forward-slash path relative to payload, Size is the declared byte
/// length, and Sha256 is lowercase hex as checked in Verify.
/// </summary>
internal class BundleEntry { public string Path; public long Size; public string Sha256; }
/// <summary>
/// Root is the full path of the folder holding bundle-manifest.json, Bytes is the running total of
/// declared sizes, and Files keeps manifest order, which is also the copy order.
/// </summary>
internal class Bundle { public string Root; public string Version; public long Bytes; public List<BundleEntry> Files = new List<BundleEntry>(); }
internal static class Safety {
 /// <summary>
 /// Must equal the manifest's "product" field exactly, using an ordinal case-sensitive comparison.
 /// </summary>
 public const string Product = "Obravik Supermarket System";
 public static string Full(string path){return Path.GetFullPath(path);}
 /// <summary>
 /// The trailing separator makes the root a whole directory, so "C:\Programs2" is not inside
 /// "C:\Programs", and the root itself does not count as within it.
 /// </summary>
 public static bool Within(string path,string root){return Full(path).StartsWith(Full(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Rebuilds the full path one component at a time from the drive root and checks each prefix, so a
 /// junction anywhere in the chain is rejected, not only at the leaf. For C:\A\B it checks C:\,
 /// C:\A and C:\A\B. Components that do not exist yet pass, so it can be called on a destination
 /// before it is created.
 /// </summary>
 public static void NoReparse(string path){
   string full=Full(path),root=Path.GetPathRoot(full),rest=full.Substring(root.Length);
   CheckComponent(root);
   foreach(string item in rest.Split(new[]{'\\','/'},StringSplitOptions.RemoveEmptyEntries)){root=Path.Combine(root,item);CheckComponent(root);}
 }
 /// <summary>
 /// A missing file or directory is accepted silently; any other failure to read attributes, such as
 /// access denied, propagates to the caller.
 /// </summary>
 static void CheckComponent(string path){
   try{FileAttributes attrs=File.GetAttributes(path);if((attrs&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("No se admite un enlace o junction: "+path);}
   catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
 }
 /// <summary>
 /// Accepts only forward-slash relative paths and returns the value unchanged. It rejects control
 /// characters, wildcard and redirect characters, and empty, "." or ".." segments. It also rejects
 /// trailing spaces or dots and device names. The device check uses the text before the first dot,
 /// so "nul.txt" and "logs/com1.tar.gz" both fail.
 /// </summary>
 public static string Relative(string value){
   if(string.IsNullOrEmpty(value)||Path.IsPathRooted(value)||value.IndexOf('\\')>=0||value.IndexOf(':')>=0)throw new InvalidOperationException("Ruta de paquete no válida.");
   foreach(char c in value)if(c<32||"<>\"|?*".IndexOf(c)>=0)throw new InvalidOperationException("Carácter inválido en una ruta del paquete.");
   foreach(string n in value.Split('/')){if(n==""||n=="."||n==".."||n.EndsWith(" ")||n.EndsWith("."))throw new InvalidOperationException("Ascenso o nombre no válido en el paquete.");
     string r=n.Split('.')[0].ToUpperInvariant();if(Regex.IsMatch(r,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$"))throw new InvalidOperationException("Nombre reservado de Windows en el paquete.");}
   return value;
 }
 /// <summary>
 /// Produces lowercase hex with no separators, the same form the manifest regex requires, so a
 /// plain string comparison is enough.
 /// </summary>
 public static string Hash(string path){NoReparse(path);using(FileStream f=File.OpenRead(path))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Only boxed int or long values are accepted, so fractional numbers, strings and null fail before
 /// conversion; negative sizes are also refused.
 /// </summary>
 static long Number(object value){if(!(value is int||value is long))throw new InvalidOperationException("Tamaño no entero.");long n=Convert.ToInt64(value,CultureInfo.InvariantCulture);if(n<0)throw new InvalidOperationException("Tamaño negativo.");return n;}
 static string StringField(Dictionary<string,object> row,string key){object value;if(!row.TryGetValue(key,out value)||!(value is string))throw new InvalidOperationException("Campo inválido: "+key);return (string)value;}
 /// <summary>
 /// Recursive walk that fails on any file on disk whose payload-relative path was not declared. For
 /// payload\runtime\python.exe, stripping the payload prefix and one separator gives
 /// "runtime/python.exe". Empty undeclared directories pass.
 /// </summary>
 static void Collect(string current,string payload,HashSet<string> paths){
   NoReparse(current);foreach(string d in Directory.GetDirectories(current)){NoReparse(d);Collect(d,payload,paths);}
   foreach(string f in Directory.GetFiles(current)){NoReparse(f);string rel=Full(f).Substring(Full(payload).TrimEnd('\\').Length+1).Replace('\\','/');if(!paths.Contains(rel))throw new InvalidOperationException("Archivo no declarado en el paquete: "+rel);}
 }
 /// <summary>
 /// The 8 MiB size cap is checked before the file is read, and the serializer uses the same length
 /// cap and a recursion limit of 30. Version must be 1–64 characters starting with a letter or
 /// digit, which keeps it a single safe segment when it is inserted into the releases/ paths below.
 /// </summary>
 public static Bundle Verify(string root){
   root=Full(root);NoReparse(root);string manifest=Path.Combine(root,"bundle-manifest.json");NoReparse(manifest);
   if(!File.Exists(manifest)||new FileInfo(manifest).Length>8*1024*1024)throw new InvalidOperationException("Falta un manifiesto válido.");
   JavaScriptSerializer js=new JavaScriptSerializer();js.MaxJsonLength=8*1024*1024;js.RecursionLimit=30;
   Dictionary<string,object> doc=js.DeserializeObject(File.ReadAllText(manifest,Encoding.UTF8)) as Dictionary<string,object>;
   if(doc==null||StringField(doc,"product")!=Product||!doc.ContainsKey("format")||Number(doc["format"])!=1)throw new InvalidOperationException("El paquete no corresponde a Obravik Supermarket System.");
   string version=StringField(doc,"version");if(!Regex.IsMatch(version,"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))throw new InvalidOperationException("Versión inválida.");
   object fileValue;if(!doc.TryGetValue("files",out fileValue)||!(fileValue is object[]))throw new InvalidOperationException("Lista de archivos no válida.");
   object[] rows=(object[])fileValue;if(rows.Length<1||rows.Length>10000)throw new InvalidOperationException("Cantidad de archivos no válida.");
   // The case-insensitive set makes two entries that differ only in letter case count as
   // duplicates, and Collect uses the same set later.
   Bundle bundle=new Bundle();bundle.Root=root;bundle.Version=version;string payload=Path.Combine(root,"payload");NoReparse(payload);HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // The total uses checked arithmetic, so an overflow throws, and it is capped at 2 GiB
   // (2147483648 bytes). The resolved file must stay under payload. Length is compared before
   // hashing, so a file of the wrong size is rejected without being read.
   foreach(object value in rows){Dictionary<string,object> row=value as Dictionary<string,object>;if(row==null)throw new InvalidOperationException("Entrada inválida.");BundleEntry e=new BundleEntry();e.Path=Relative(StringField(row,"path"));e.Sha256=StringField(row,"sha256");if(!row.ContainsKey("size"))throw new InvalidOperationException("Falta tamaño.");e.Size=Number(row["size"]);if(!Regex.IsMatch(e.Sha256,"^[0-9a-f]{64}$")||!seen.Add(e.Path))throw new InvalidOperationException("Hash o ruta duplicada inválidos.");bundle.Bytes=checked(bundle.Bytes+e.Size);if(bundle.Bytes>2147483648L)throw new InvalidOperationException("Paquete demasiado grande.");string full=Full(Path.Combine(payload,e.Path.Replace('/',Path.DirectorySeparatorChar)));if(!Within(full,payload))throw new InvalidOperationException("Archivo fuera del paquete.");NoReparse(full);if(!File.Exists(full)||new FileInfo(full).Length!=e.Size||Hash(full)!=e.Sha256)throw new InvalidOperationException("Archivo ausente o alterado: "+e.Path);bundle.Files.Add(e);}
   // Each required path must be among the declared entries; the release entries depend on the
   // manifest's own version, such as releases/1.0/server.py.
   foreach(string required in new[]{"runtime/python.exe","runtime/pythonw.exe","runtime/python312.dll","runtime/python312._pth","bootstrap.py","launch_installed.py","obravik-active-release.json","releases/"+version+"/installation_launcher.py","releases/"+version+"/server.py","releases/"+version+"/desktop_ui.py"})if(!seen.Contains(required))throw new InvalidOperationException("El paquete está incompleto: "+required);
   // Runs only after every row is in seen, so any extra file on disk is caught against the
   // complete declared list.
   Collect(payload,payload,seen);return bundle;
 }
 public static string ProgramsRoot(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs");}
 /// <summary>
 /// The target must be rooted, free of reparse points, strictly inside ProgramsRoot rather than
 /// equal to it, and must not exist yet as a file or folder.
 /// </summary>
 public static string ValidateTarget(string target){
   if(string.IsNullOrWhiteSpace(target)||!Path.IsPathRooted(target))throw new InvalidOperationException("Seleccione una carpeta local nueva.");
   target=Full(target);NoReparse(target);if(!Within(target,ProgramsRoot()))throw new InvalidOperationException("La instalación es por usuario y debe estar dentro de LocalAppData\\Programs.");
   if(File.Exists(target)||Directory.Exists(target))throw new InvalidOperationException("El destino ya existe. No se sobrescribe; use el actualizador para una instalación existente o elija otra carpeta nueva.");
   return target;
 }
 /// <summary>
 /// The emptiness check after CreateDirectory catches entries that appeared after validation. The
 /// marker is deleted only after every file is copied and verified, so a failed install keeps it
 /// and LaunchWizard refuses to start. Progress is integer percent: the 3rd of 7 files reports 42,
 /// and the last reports 100.
 /// </summary>
 public static void Install(Bundle bundle,string target,Action<int> progress){
   target=ValidateTarget(target);Directory.CreateDirectory(target);NoReparse(target);
   if(Directory.GetFileSystemEntries(target).Length!=0)throw new InvalidOperationException("El destino dejó de estar vacío; no se copia sobre archivos existentes.");
   string marker=Path.Combine(target,".obravik-installer-incomplete");
   using(FileStream m=new FileStream(marker,FileMode.CreateNew,FileAccess.Write)){byte[] text=Encoding.UTF8.GetBytes("Instalación incompleta: no iniciar.");m.Write(text,0,text.Length);}
   int done=0;
   foreach(BundleEntry e in bundle.Files){
     string src=Path.Combine(bundle.Root,"payload",e.Path.Replace('/',Path.DirectorySeparatorChar));string dst=Full(Path.Combine(target,e.Path.Replace('/',Path.DirectorySeparatorChar)));
     if(!Within(dst,target))throw new InvalidOperationException("Destino fuera del programa.");
     // The destination is checked again after its parent folders are created, because those
     // folders did not exist during the first check.
     NoReparse(src);NoReparse(dst);Directory.CreateDirectory(Path.GetDirectoryName(dst));NoReparse(dst);
     // CreateNew throws if the destination file already exists, so an existing file is never
     // overwritten.
     using(FileStream input=File.OpenRead(src))using(FileStream output=new FileStream(dst,FileMode.CreateNew,FileAccess.Write))input.CopyTo(output);
     // Re-reads the written copy and compares it with the manifest values, not just the source
     // file.
     if(new FileInfo(dst).Length!=e.Size||Hash(dst)!=e.Sha256)throw new InvalidOperationException("La copia no coincide: "+e.Path);
     done++;if(progress!=null)progress(done*100/bundle.Files.Count);
   }
   File.Delete(marker);
 }
 /// <summary>
 /// Wraps a path for a command line and refuses any value containing a double quote, because such a
 /// value cannot be enclosed.
 /// </summary>
 public static string Quote(string value){if(value.IndexOf('"')>=0)throw new InvalidOperationException("Comillas no válidas en una ruta.");return "\""+value+"\"";}
 /// <summary>
 /// Starts pythonw.exe with launch_installed.py and the "install" argument, using the install
 /// folder as working directory, and does not wait for it to exit.
 /// </summary>
 public static void LaunchWizard(string root){
   string python=Path.Combine(root,"runtime","pythonw.exe"),script=Path.Combine(root,"launch_installed.py");if(File.Exists(Path.Combine(root,".obravik-installer-incomplete")))throw new InvalidOperationException("La copia del programa no terminó.");NoReparse(python);NoReparse(script);
   ProcessStartInfo info=new ProcessStartInfo(python,Quote(script)+" install");info.WorkingDirectory=root;info.UseShellExecute=false;Process.Start(info);
 }
}
/// <summary>
/// verified and installed are assigned on the worker thread. After a successful copy, installed is
/// non-null and the install button, target box and checkbox stay disabled.
/// </summary>
internal class SetupForm : Form {
 TextBox target;Label status;ProgressBar progress;Button install,verify,launch;CheckBox acknowledge;Bundle verified;string installed;
 public SetupForm(){Text="Obravik Supermarket System — Instalación por usuario";Width=760;Height=500;MinimumSize=new Size(700,460);Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;
  TableLayoutPanel t=new TableLayoutPanel();t.Dock=DockStyle.Fill;t.Padding=new Padding(22);t.ColumnCount=1;t.RowCount=9;Controls.Add(t);
  Label title=new Label();title.Text="Obravik Supermarket System";title.Font=new Font("Segoe UI",19,FontStyle.Bold);title.AutoSize=true;t.Controls.Add(title);
  Label message=new Label();message.Text="Instala archivos del programa y runtime en una carpeta NUEVA. Los productos, ventas y cuentas se guardan aparte. No se cambian servicios, firewall, antivirus ni certificados.";message.Dock=DockStyle.Fill;message.AutoSize=true;message.MaximumSize=new Size(680,0);t.Controls.Add(message);
  Label warning=new Label();warning.Text="PREVISUALIZACIÓN LOCAL: sin firma Authenticode y revisión de licencias pendiente. No es una versión publicada ni garantiza ausencia de advertencias de Windows.";warning.ForeColor=Color.DarkRed;warning.AutoSize=true;warning.MaximumSize=new Size(680,0);t.Controls.Add(warning);
  Label location=new Label();location.Text="Carpeta del programa (por usuario):";location.AutoSize=true;t.Controls.Add(location);
  // Default target is a folder under ProgramsRoot, so ValidateTarget accepts it as long as it does
  // not already exist.
  target=new TextBox();target.Dock=DockStyle.Top;target.Text=Path.Combine(Safety.ProgramsRoot(),"ObravikSupermarketSystem");t.Controls.Add(target);
  acknowledge=new CheckBox();acknowledge.Text="Entiendo que es un paquete local de prueba, no una publicación certificada.";acknowledge.AutoSize=true;t.Controls.Add(acknowledge);
  progress=new ProgressBar();progress.Dock=DockStyle.Top;t.Controls.Add(progress);
  status=new Label();status.Text="Verifique el paquete antes de instalar. No se iniciará ninguna central automáticamente.";status.AutoSize=true;status.MaximumSize=new Size(680,0);t.Controls.Add(status);
  FlowLayoutPanel row=new FlowLayoutPanel();row.Dock=DockStyle.Fill;row.FlowDirection=FlowDirection.LeftToRight;t.Controls.Add(row);
  verify=new Button();verify.Text="Verificar paquete";verify.AutoSize=true;verify.Click+=delegate{Run(false);};row.Controls.Add(verify);
  install=new Button();install.Text="Instalar archivos";install.AutoSize=true;install.Click+=delegate{Run(true);};row.Controls.Add(install);
  // Enabled only after a successful copy; any error from LaunchWizard is shown as a warning
  // instead of ending the program.
  launch=new Button();launch.Text="Abrir configuración inicial";launch.AutoSize=true;launch.Enabled=false;launch.Click+=delegate{try{Safety.LaunchWizard(installed);}catch(Exception e){MessageBox.Show(this,e.Message,Safety.Product,MessageBoxButtons.OK,MessageBoxIcon.Warning);}};row.Controls.Add(launch);
  Button close=new Button();close.Text="Cerrar";close.AutoSize=true;close.Click+=delegate{Close();};row.Controls.Add(close);
 }
 /// <summary>
 /// Copying requires the checkbox. The target text is read on the UI thread before the worker
 /// starts, and the bundle is verified again from the executable's folder even when installing.
 /// </summary>
 void Run(bool copy){
   if(copy&&!acknowledge.Checked){status.Text="Confirme que entiende el carácter local de prueba antes de copiar.";return;}
   string selected=target.Text;verify.Enabled=false;install.Enabled=false;target.Enabled=false;acknowledge.Enabled=false;progress.Value=0;
   BackgroundWorker worker=new BackgroundWorker();worker.WorkerReportsProgress=true;
   // Runs on a pool thread. Any exception ends the work and arrives in args.Error, and progress
   // reaches the UI thread through ReportProgress.
   worker.DoWork+=delegate(object sender,DoWorkEventArgs args){verified=Safety.Verify(AppDomain.CurrentDomain.BaseDirectory);if(copy){selected=Safety.ValidateTarget(selected);Safety.Install(verified,selected,delegate(int value){worker.ReportProgress(value);});installed=selected;}};
   worker.ProgressChanged+=delegate(object sender,ProgressChangedEventArgs args){progress.Value=args.ProgressPercentage;};
   // Re-enables verification in every case, but keeps the install inputs disabled once an install
   // has succeeded.
   worker.RunWorkerCompleted+=delegate(object sender,RunWorkerCompletedEventArgs args){verify.Enabled=true;install.Enabled=installed==null;target.Enabled=installed==null;acknowledge.Enabled=installed==null;
     if(args.Error!=null)status.Text="No se completó: "+args.Error.Message+" No se borró ni reemplazó ningún dato. Una carpeta parcial nueva se conserva para revisión.";
     else if(copy){status.Text="Archivos copiados y verificados. Abra la configuración inicial para elegir central/caja y crear sus administradores. No se inició el servidor.";progress.Value=100;launch.Enabled=true;}
     else status.Text="Integridad verificada: "+verified.Files.Count+" archivos. Esto no certifica identidad del editor ni ausencia de malware.";};
   // Cancels closing while the worker is busy. The second completion handler removes this guard
   // and disposes the worker.
   FormClosingEventHandler guard=delegate(object sender,FormClosingEventArgs args){if(worker.IsBusy){args.Cancel=true;status.Text="Espere a que termine la verificación/copia para cerrar.";}};
   FormClosing+=guard;
   worker.RunWorkerCompleted+=delegate{FormClosing-=guard;worker.Dispose();};
   worker.RunWorkerAsync();
 }
}
internal static class Program {
 [STAThread] public static int Main(string[] args){
  // With arguments, output goes to the console as UTF-8 without a byte order mark, and failures
  // print the exception type and message. Without arguments, failures are shown in a message box.
  // Both failure paths return exit code 2.
  try{
    if(args.Length>0){Console.SetOut(new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true});Console.SetError(new StreamWriter(Console.OpenStandardError(),new UTF8Encoding(false)){AutoFlush=true});}
    // The optional second argument sets the bundle root. The JSON always reports identity_verified
    // and installed as false, because this path only checks integrity.
    if(args.Length>0&&args[0]=="--verify-only"){string root=args.Length>1?args[1]:AppDomain.CurrentDomain.BaseDirectory;Bundle v=Safety.Verify(root);Console.WriteLine("{\"ok\":true,\"files\":"+v.Files.Count+",\"bytes\":"+v.Bytes+",\"identity_verified\":false,\"installed\":false}");return 0;}
    if(args.Length>0)throw new InvalidOperationException("Argumento no admitido. Use --verify-only para comprobar sin instalar.");
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SetupForm());return 0;
  }catch(Exception e){if(args.Length>0){Console.Error.WriteLine(e.GetType().Name+": "+e.Message);return 2;}MessageBox.Show(e.Message,Safety.Product,MessageBoxButtons.OK,MessageBoxIcon.Error);return 2;}
 }
}
}

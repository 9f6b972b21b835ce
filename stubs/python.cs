// Stand-in for the Windows Python runtime that a real bundle carries as runtime/python.exe and
// runtime/pythonw.exe: it runs the arguments it is given with this machine's python3, in the same
// working directory, waits, and returns python3's exit code. Compiled with mcs by stubs/bundle.sh.
using System.Diagnostics;
using System.Text;

static class Python {
 static int Main(string[] args){
  StringBuilder line=new StringBuilder();
  foreach(string a in args)line.Append(line.Length>0?" ":"").Append('"').Append(a.Replace("\\","\\\\").Replace("\"","\\\"")).Append('"');
  ProcessStartInfo info=new ProcessStartInfo("python3",line.ToString());info.UseShellExecute=false;
  using(Process p=Process.Start(info)){p.WaitForExit();return p.ExitCode;}
 }
}

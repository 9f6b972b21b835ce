using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DralaNix.Tests {
// Test helpers: sample bundles laid by stubs/bundle.sh, and programs run to their end.
internal static class Sample {
 internal static string Here=AppDomain.CurrentDomain.BaseDirectory;
 internal static string Unique(string parent){return Path.Combine(parent,"setup-test-"+Guid.NewGuid().ToString("N"));}
 // Lays a sample bundle in dir (a new temporary folder when none is given) and gives the folder.
 internal static string Lay(string dir=null){
  dir=dir??Unique(Path.GetTempPath());string stdout,stderr;
  if(Run("bash","\""+Path.GetFullPath(Path.Combine(Here,"..","..","..","..","stubs","bundle.sh"))+"\" \""+dir+"\"",out stdout,out stderr)!=0)throw new Exception(stderr);
  return dir;
 }
 // Gives the exit code; stdout is decoded as it came, so a BOM would stay in it.
 internal static int Run(string file,string args,out string stdout,out string stderr){
  ProcessStartInfo info=new ProcessStartInfo(file,args){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
  using(Process p=Process.Start(info)){var err=p.StandardError.ReadToEndAsync();MemoryStream m=new MemoryStream();p.StandardOutput.BaseStream.CopyTo(m);stdout=Encoding.UTF8.GetString(m.ToArray());stderr=err.Result;p.WaitForExit();return p.ExitCode;}
 }
 internal static int Setup(string args,out string stdout,out string stderr){return Run("mono","\""+Path.Combine(Here,"Setup.exe")+"\" "+args,out stdout,out stderr);}
}
}

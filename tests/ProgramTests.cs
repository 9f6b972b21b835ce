using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DralaNix.Tests {
public class ProgramTests {
 internal static string Here=AppDomain.CurrentDomain.BaseDirectory;
 // Runs a program to its end and gives its exit code, stdout and stderr.
 internal static int Run(string file,string args,out string stdout,out string stderr){
  ProcessStartInfo info=new ProcessStartInfo(file,args){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};
  using(Process p=Process.Start(info)){var err=p.StandardError.ReadToEndAsync();stdout=p.StandardOutput.ReadToEnd();stderr=err.Result;p.WaitForExit();return p.ExitCode;}
 }
 [Fact] public void AnyOtherArgumentIsRefusedWithExit2(){
  string stdout,stderr;
  Assert.Equal(2,Run("mono","\""+Path.Combine(Here,"Setup.exe")+"\" --bogus",out stdout,out stderr));
  Assert.Equal("InvalidOperationException: Argumento no admitido. Use --verify-only para comprobar sin instalar.\n",stderr);
 }
}
}

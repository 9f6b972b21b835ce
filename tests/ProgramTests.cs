/*
 * Runs the built Setup.exe under mono through Sample.Setup and checks its command-line contract.
 * An unknown argument exits 2 and prints the exception type and message to stderr. With
 * --verify-only it prints one JSON line and exits 0 for a laid bundle, or exits 2 for a folder
 * without a manifest.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DralaNix.Tests {
public class ProgramTests {
 [Fact] public void AnyOtherArgumentIsRefusedWithExit2(){
  string stdout,stderr;
  Assert.Equal(2,Sample.Setup("--bogus",out stdout,out stderr));
  Assert.Equal("InvalidOperationException: Argumento no admitido. Use --verify-only para comprobar sin instalar.\n",stderr);
 }
 [Fact] public void VerifyOnlyPrintsOneJsonLineOrRefuses(){
  // The JSON must report exactly the summed size of every file under payload.
  string dir=Sample.Lay(),stdout,stderr;long bytes=Directory.GetFiles(Path.Combine(dir,"payload"),"*",SearchOption.AllDirectories).Sum(f=>new FileInfo(f).Length);
  Assert.Equal(0,Sample.Setup("--verify-only \""+dir+"\"",out stdout,out stderr));
  Assert.Equal("{\"ok\":true,\"files\":10,\"bytes\":"+bytes+",\"identity_verified\":false,\"installed\":false}\n",stdout);
  Assert.Equal(2,Sample.Setup("--verify-only \""+Path.Combine(dir,"payload")+"\"",out stdout,out stderr));
  Assert.Equal("InvalidOperationException: Falta un manifiesto válido.\n",stderr);
 }
}
}

/*
 * Exercises Safety's checks on sample bundles laid by Sample.Lay. Verify compares the manifest
 * with the payload on disk, and Relative screens package paths. ValidateTarget and Within confine
 * the destination to a new folder under ProgramsRoot, and Install copies files while rechecking
 * them. Each refusal is expected as an InvalidOperationException whose message contains a given
 * fragment, so changes to Safety's wording must be matched here. Tests that install use a unique
 * folder under ProgramsRoot and delete it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DralaNix.Tests {
public class SafetyTests {
 /// <summary>
 /// xUnit's Assert.Throws demands the exact exception type, not a subclass, but the message is
 /// matched only as a substring.
 /// </summary>
 static void Refused(Action action,string message){Assert.Contains(message,Assert.Throws<InvalidOperationException>(action).Message);}
 /// <summary>
 /// The manifest is overwritten in place, so each corruption in a test starts from the original
 /// text m rather than from the previous corruption.
 /// </summary>
 static void RefusedManifest(string dir,string manifest,string message){File.WriteAllText(Path.Combine(dir,"bundle-manifest.json"),manifest);Refused(()=>Safety.Verify(dir),message);}
 [Fact] public void VerifyRefusesWhatLiesOnDisk(){
  string dir=Sample.Lay(),boot=Path.Combine(dir,"payload","bootstrap.py"),extra=Path.Combine(dir,"payload","extra.txt");
  string text=File.ReadAllText(boot);File.WriteAllText(boot,text.ToUpperInvariant());
  Refused(()=>Safety.Verify(dir),"Archivo ausente o alterado: bootstrap.py");
  File.WriteAllText(boot,text);File.WriteAllText(extra,"x");
  Refused(()=>Safety.Verify(dir),"Archivo no declarado en el paquete: extra.txt");
  // The symlink into /etc is made with ln, so this case needs a Unix shell.
  File.Delete(extra);string stdout,stderr;Sample.Run("ln","-s /etc \""+Path.Combine(dir,"payload","runtime","etc")+"\"",out stdout,out stderr);
  Refused(()=>Safety.Verify(dir),"No se admite un enlace o junction");
 }
 [Fact] public void VerifyRefusesWhatTheManifestSays(){
  // The regex captures bootstrap.py's whole manifest entry up to its first closing brace, which
  // relies on entries being flat objects written as {"path": ...}.
  string dir=Sample.Lay(),m=File.ReadAllText(Path.Combine(dir,"bundle-manifest.json")),boot=Regex.Match(m,"\\{\"path\": \"bootstrap.py\"[^}]*\\}").Value;
  Assert.Equal(10,Safety.Verify(dir).Files.Count);
  RefusedManifest(dir,m.Replace("\"format\": 1","\"format\": 2"),"El paquete no corresponde");
  // With a count of 1, only the first "size": changes: a value such as 1234 becomes 0.1234.
  RefusedManifest(dir,new Regex("\"size\": ").Replace(m,"\"size\": 0.",1),"Tamaño no entero.");
  RefusedManifest(dir,new Regex("\"size\": ").Replace(m,"\"size\": -",1),"Tamaño negativo.");
  // The appended copy differs from the original entry only in the case of its path, which must
  // still count as a duplicate.
  RefusedManifest(dir,m.Replace(boot,boot+",\n"+boot.Replace("bootstrap","BOOTSTRAP")),"Hash o ruta duplicada inválidos.");
  // The entry is removed together with its trailing comma so the manifest stays parseable while
  // server.py still lies on disk.
  RefusedManifest(dir,Regex.Replace(m,"\\{\"path\": \"releases/1.0.0/server.py\"[^}]*\\},"," "),"El paquete está incompleto: releases/1.0.0/server.py");
  RefusedManifest(dir,m.Replace("\"version\": \"1.0.0\"","\"version\": \"../x\""),"Versión inválida.");
 }
 [Fact] public void RelativeRefusesUnsafeNames(){
  string[,] bad={{"/etc/passwd","Ruta de paquete no válida."},{"runtime\\python.exe","Ruta de paquete no válida."},{"a/../b","Ascenso"},{"a.","Ascenso"},{"a\u0001b","Carácter inválido"},{"CON.txt","Nombre reservado"}};
  // The lambda captures i, which is safe here only because Refused runs the action before the loop
  // moves on.
  for(int i=0;i<bad.GetLength(0);i++)Refused(()=>Safety.Relative(bad[i,0]),bad[i,1]);
  Assert.Equal("runtime/python.exe",Safety.Relative("runtime/python.exe"));
 }
 [Fact] public void TargetMustBeANewFolderUnderPrograms(){
  string programs=Safety.ProgramsRoot(),existing=Sample.Unique(programs),fresh=existing+"-new";
  // Within must compare whole path segments, so a sibling whose name merely starts with the root's
  // name is outside it.
  Assert.False(Safety.Within(Path.Combine(programs+"2","x"),programs));
  Assert.True(Safety.Within(fresh,programs));
  Refused(()=>Safety.ValidateTarget(programs),"LocalAppData");
  Refused(()=>Safety.ValidateTarget(""),"Seleccione una carpeta local nueva.");
  Refused(()=>Safety.ValidateTarget("Programs/x"),"Seleccione una carpeta local nueva.");
  Refused(()=>Safety.ValidateTarget(Path.Combine(Path.GetTempPath(),"x")),"LocalAppData");
  Directory.CreateDirectory(existing);
  // A name that does not exist yet is accepted and returned unchanged.
  try{Refused(()=>Safety.ValidateTarget(existing),"El destino ya existe.");Assert.Equal(fresh,Safety.ValidateTarget(fresh));}
  finally{Directory.Delete(existing);}
 }
 [Fact] public void InstallCopiesEveryFileAndReportsProgress(){
  string dir=Sample.Lay(),target=Sample.Unique(Safety.ProgramsRoot());List<int> steps=new List<int>();
  try{
   Bundle bundle=Safety.Verify(dir);Safety.Install(bundle,target,steps.Add);
   foreach(BundleEntry e in bundle.Files)Assert.Equal(File.ReadAllBytes(Path.Combine(dir,"payload",e.Path)),File.ReadAllBytes(Path.Combine(target,e.Path)));
   Assert.False(File.Exists(Path.Combine(target,".obravik-installer-incomplete")));
   // Progress comes once per file: 10 strictly rising steps for 10 files, ending at 100.
   Assert.Equal(10,steps.Count);Assert.Equal(100,steps[9]);for(int i=1;i<steps.Count;i++)Assert.True(steps[i]>steps[i-1]);
  }finally{Directory.Delete(target,true);}
 }
 [Fact] public void AFileChangedAfterVerifyStopsTheInstallAndTheLaunch(){
  string dir=Sample.Lay(),target=Sample.Unique(Safety.ProgramsRoot());
  try{
   Bundle bundle=Safety.Verify(dir);File.AppendAllText(Path.Combine(dir,"payload","launch_installed.py"),"#");
   Refused(()=>Safety.Install(bundle,target,null),"La copia no coincide: launch_installed.py");
   // After a failed copy the incomplete marker stays in the target, and LaunchWizard refuses on
   // it.
   Assert.True(File.Exists(Path.Combine(target,".obravik-installer-incomplete")));
   Refused(()=>Safety.LaunchWizard(target),"La copia del programa no terminó.");
  }finally{Directory.Delete(target,true);}
 }
}
}

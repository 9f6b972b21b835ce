/*
 * Drives SetupForm without a user. It finds controls by type and button text, clicks them, and
 * pumps messages until the verify button is enabled again, which marks the end of background work.
 * It checks that install is refused before acknowledgement, and that an existing target fails
 * while install stays enabled. A fresh target must install fully, lock the target box and enable
 * launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DralaNix.Tests {
public class SetupFormTests {
 static IEnumerable<Control> All(Control parent){foreach(Control c in parent.Controls){yield return c;foreach(Control d in All(c))yield return d;}}
 // Pumps the window's messages until done holds, for 60 seconds at the most.
 static void Wait(Func<bool> done){Stopwatch w=Stopwatch.StartNew();while(!done()&&w.Elapsed.TotalSeconds<60){Application.DoEvents();Thread.Sleep(20);}Assert.True(done());}
 [Fact] public void TheWindowVerifiesInstallsAndOpensTheInitialConfiguration(){
  // The bundle is laid into the test output folder itself rather than a temporary one.
  Sample.Lay(Sample.Here);
  string fresh=Sample.Unique(Safety.ProgramsRoot()),existing=fresh+"-existing";Directory.CreateDirectory(existing);
  using(SetupForm form=new SetupForm())try{
   form.Show();List<Control> controls=All(form).ToList();
   Func<string,Button> button=text=>controls.OfType<Button>().Single(b=>b.Text==text);
   Button verify=button("Verificar paquete"),install=button("Instalar archivos"),launch=button("Abrir configuración inicial");
   TextBox target=controls.OfType<TextBox>().Single();CheckBox acknowledge=controls.OfType<CheckBox>().Single();ProgressBar progress=controls.OfType<ProgressBar>().Single();
   // The status label is taken as the control right after the progress bar in its parent, so
   // reordering SetupForm's controls breaks this lookup.
   Control status=progress.Parent.Controls[progress.Parent.Controls.IndexOf(progress)+1];
   target.Text=fresh;install.PerformClick();
   Assert.StartsWith("Confirme que entiende",status.Text);Assert.False(Directory.Exists(fresh));
   verify.PerformClick();Wait(()=>verify.Enabled);
   Assert.StartsWith("Integridad verificada: 10 archivos",status.Text);
   acknowledge.Checked=true;target.Text=existing;install.PerformClick();Wait(()=>verify.Enabled);
   Assert.StartsWith("No se completó: El destino ya existe",status.Text);Assert.True(install.Enabled);
   target.Text=fresh;install.PerformClick();Wait(()=>verify.Enabled);
   Assert.StartsWith("Archivos copiados y verificados",status.Text);Assert.Equal(100,progress.Value);
   Assert.True(launch.Enabled);Assert.False(install.Enabled);Assert.False(target.Enabled);
   string launched=Path.Combine(fresh,"launched.txt");launch.PerformClick();
   // The launch is confirmed only by launched.txt appearing in the target with the text install.
   Wait(()=>File.Exists(launched)&&File.ReadAllText(launched)=="install");
  }finally{Directory.Delete(existing);if(Directory.Exists(fresh))Directory.Delete(fresh,true);}
 }
}
}

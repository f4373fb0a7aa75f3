/*
 * Runs the SaludBDRunner executable end to end. Its [SaludBD] config points at a temporary folder
 * that holds links to the database tools and a backup folder seeded with fake old backups. The
 * test waits for the runner to exit and reads its progress log. It then checks for exactly one new
 * verified backup, no leftover verification files, the two oldest backups rotated away and one
 * history entry describing the run. The finally block restores the default test config and deletes
 * the whole temporary tree, whether or not the assertions passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorriTix.SaludBD;
using Xunit;

namespace DorriTix.Tests
{
    /// <summary>
    /// SaludBDRunner, como lo lanza SaludBDLanzador, contra la base de pruebas: gbak, gfix y gstat
    /// son enlaces con los nombres de Windows a las herramientas de Debian (gstat se llama fbstat).
    /// </summary>
    public class SaludBDTests
    {
        [Fact]
        public void CicloCompleto_DejaUnBackupVerificadoRotaLosViejosYEscribeElHistorial()
        {
            // A fresh folder per run means the history file starts absent, which the Single over
            // its entries below relies on.
            string raiz = Path.Combine(Path.GetTempPath(), "saludbd_" + Guid.NewGuid().ToString("N"));
            string herramientas = Path.Combine(raiz, "firebird");
            string backups = Path.Combine(raiz, "backups");
            Directory.CreateDirectory(herramientas);
            Directory.CreateDirectory(backups);
            try
            {
                File.CreateSymbolicLink(Path.Combine(herramientas, "gbak.exe"), "/usr/bin/gbak");
                File.CreateSymbolicLink(Path.Combine(herramientas, "gfix.exe"), "/usr/bin/gfix");
                File.CreateSymbolicLink(Path.Combine(herramientas, "gstat.exe"), "/usr/bin/fbstat");
                // La restauracion de prueba la crea gbak (como root) en la carpeta de backups y la abre
                // el servidor (usuario firebird): la carpeta es del grupo firebird y lo hereda.
                if (!OperatingSystem.IsWindows())
                {
                    Process.Start("chgrp", "firebird \"" + backups + "\"").WaitForExit();
                    // Permissions 2770: full access for owner and group, none for others. The
                    // setgid bit is what makes files created inside inherit the directory's group.
                    File.SetUnixFileMode(backups, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                                | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                                                | UnixFileMode.SetGroup);
                }

                // 15 backups viejos, uno por dia: con el nuevo sobran los 2 mas antiguos.
                List<string> viejos = new List<string>();
                // Fifteen seeded files plus the new backup make sixteen, and the test expects 14
                // to remain, so 16 − 14 = 2 are removed: viejos[0] and viejos[1], the two with the
                // earliest write times.
                for (int i = 1; i <= 15; i++)
                {
                    string v = Path.Combine(backups, "DBTPV_202001" + i.ToString("00") + "_030000.fbk");
                    File.WriteAllText(v, "viejo");
                    // Write times are set explicitly, one day apart, so age order does not depend
                    // on how quickly the files were written.
                    File.SetLastWriteTime(v, new DateTime(2020, 1, i, 3, 0, 0));
                    viejos.Add(v);
                }

                ConfigPrueba.Escribir("[SaludBD]\nCarpetaFirebird=" + herramientas + "\nCarpetaBackups=" + backups + "\n");
                string log = Path.Combine(AppContext.BaseDirectory, "SaludBD.log");
                // Deleting the log first makes the text read after the run belong only to this
                // run.
                File.Delete(log);

                Process runner = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
                    OperatingSystem.IsWindows() ? "SaludBDRunner.exe" : "SaludBDRunner")) { UseShellExecute = false });
                // Allows 300000 ms, five minutes. The log is read before the exit code is checked
                // so that a failure message shows the runner's progress.
                Assert.True(runner.WaitForExit(300000));
                string progreso = File.ReadAllText(log);
                Assert.True(runner.ExitCode == 0, progreso);

                // Removing the seeded paths leaves only what the runner created, and Single fails
                // on zero or several new files.
                string nuevo = Directory.GetFiles(backups, "DBTPV_*.fbk").Except(viejos).Single();
                // More than 1000 bytes tells a real backup apart from the five-byte "viejo"
                // placeholders.
                Assert.True(new FileInfo(nuevo).Length > 1000);
                Assert.Contains("BACKUP VERIFICADO", progreso);
                Assert.Empty(Directory.GetFiles(backups, "_verificacion_tmp_*"));

                Assert.False(File.Exists(viejos[0]));
                Assert.False(File.Exists(viejos[1]));
                Assert.Equal(14, Directory.GetFiles(backups, "DBTPV_*.fbk").Length);

                EntradaHistorial h = SaludBDHistorial.Parsear(File.ReadAllText(Path.Combine(backups, "historial.tsv"))).Single();
                Assert.True(h.OkGlobal);
                Assert.True(h.VerificacionOk);
                Assert.True(h.ValidacionOk);
                Assert.Equal(nuevo, h.RutaBackup);
                Assert.Equal(2, h.RotacionBorrados);
            }
            finally
            {
                ConfigPrueba.Escribir();
                Directory.Delete(raiz, true);
            }
        }
    }
}

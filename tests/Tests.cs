// Pruebas del launcher: cada una escribe junto a Tests.exe el launcher.json que necesita (de ahí lo lee LauncherForm),
// abre el formulario real y lo maneja con sus controles, con la tienda sustituta (stubs/Tienda) en un puerto libre.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using EvdaZa;
using NUnit.Framework;
using NUnit.Framework.Api;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;

namespace Tests
{
    static class Programa
    {
        /// <summary>
        /// Every test runs on this one thread, which must be STA because the tests build and drive
        /// real Windows Forms.
        /// </summary>
        [STAThread]
        static int Main()
        {
            var runner = new NUnitTestAssemblyRunner(new DefaultTestAssemblyBuilder());
            // Zero test workers makes NUnit run the tests directly on this STA thread rather than
            // on worker threads.
            runner.Load(typeof(Programa).Assembly, new Dictionary<string, object> { { "NumberOfTestWorkers", 0 } });
            int ok = 0, mal = 0;
            Contar(runner.Run(TestListener.NULL, TestFilter.Empty), ref ok, ref mal);
            Console.WriteLine(ok + " passed, " + mal + " failed");
            // The exit code is 0 only when no leaf test failed, so a script can detect a failing
            // run.
            return mal == 0 ? 0 : 1;
        }

        /// <summary>
        /// Walks the result tree and counts only leaves (the individual tests). Any status other
        /// than Passed counts as a failure, including skipped or inconclusive, and is printed with
        /// its message.
        /// </summary>
        static void Contar(ITestResult r, ref int ok, ref int mal)
        {
            if (r.HasChildren) { foreach (ITestResult h in r.Children) Contar(h, ref ok, ref mal); return; }
            if (r.ResultState.Status == TestStatus.Passed) ok++;
            else { mal++; Console.WriteLine("FALLA " + r.FullName + ": " + r.Message); }
        }
    }

    [TestFixture]
    public class LauncherTests
    {
        /// <summary>
        /// Folder of the running Tests.exe; launcher.json is written here, and Tienda.exe,
        /// AppEjemplo.exe and EvdaZa.exe are read from here.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(Application.ExecutablePath);
        string _carpeta, _web;
        Process _tienda;

        [OneTimeSetUp]
        public void IniciarTienda()
        {
            // Port 0 lets the OS pick a free loopback port. It is read and released at once so
            // Tienda.exe can bind it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            _web = "http://127.0.0.1:" + puerto;
            _carpeta = Path.Combine(Path.GetTempPath(), "tienda-" + puerto);
            Directory.CreateDirectory(_carpeta);
            _tienda = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "Tienda.exe"), puerto + " \"" + _carpeta + "\"") { UseShellExecute = false });
            // Any connection failure or HTTP error status raises WebException, so the wait ends
            // only once the store answers this request successfully.
            Esperar(() => { try { new WebClient().DownloadString(_web + "/api/launcher/info/x"); return true; } catch (WebException) { return false; } });
        }

        [OneTimeTearDown]
        public void PararTienda() { _tienda.Kill(); Directory.Delete(_carpeta, true); }

        [Test]
        public void AbreGratisConNombreVersionYBoton()
        {
            var f = Abrir("free", "", "");
            Assert.AreEqual("Listo para instalar Prueba.", Estado(f));
            Assert.IsNotNull(Con(f, "WENDIGO  ·  Prueba"));
            Assert.IsNotNull(Con(f, "Versión 2.1"));
            Assert.IsNotNull(Con(f, "Instalar"));
            Assert.IsFalse(Campo<TextBox>(f, "_licencia").Visible);
            f.Close();
        }

        [Test]
        public void AbreDePagoConCajaDeLicencia()
        {
            var f = Abrir("paid", "", "");
            Assert.AreEqual("Esta app es de pago: pega tu licencia y valida.", Estado(f));
            Assert.IsTrue(Campo<TextBox>(f, "_licencia").Visible);
            Assert.IsNotNull(Con(f, "Validar y continuar"));
            f.Close();
        }

        [Test]
        public void CancelarCierraLaVentanaLibre()
        {
            var f = Abrir("free", "", "");
            ((Button)Con(f, "Cancelar")).PerformClick();
            Assert.IsTrue(f.IsDisposed);
        }

        [Test]
        public void NoSeCierraMientrasInstalaYLuegoSi()
        {
            // This listener is started but never accepts, so a download from it stays stuck and
            // the form remains in its installing state.
            var mudo = new TcpListener(IPAddress.Loopback, 0);
            mudo.Start();
            var f = Abrir("free", "", "http://127.0.0.1:" + ((IPEndPoint)mudo.LocalEndpoint).Port + "/app.zip");
            var boton = (Button)Con(f, "Instalar");
            boton.PerformClick();
            ((Button)Con(f, "Cancelar")).PerformClick();
            ((Button)Con(f, "×")).PerformClick();
            Assert.IsFalse(f.IsDisposed);
            // Stopping the listener makes the pending download fail, which re-enables the button
            // and sets an "Error: " status.
            mudo.Stop();
            Esperar(() => boton.Enabled);
            StringAssert.StartsWith("Error: ", Estado(f));
            ((Button)Con(f, "×")).PerformClick();
            Assert.IsTrue(f.IsDisposed);
        }

        [Test]
        public void LaBarraSuperiorArrastraLaVentana()
        {
            var f = Abrir("free", "", "");
            Control barra = Con(f, "WENDIGO  ·  Prueba").Parent;
            Point antes = f.Location;
            // Press at (10,10) and move to (30,25), an offset of (20,15) that the window must
            // follow. The move to (90,90) after release must not move it, so the expected location
            // is the start plus (20,15).
            Raton(barra, "OnMouseDown", 10, 10);
            Raton(barra, "OnMouseMove", 30, 25);
            Raton(barra, "OnMouseUp", 30, 25);
            Raton(barra, "OnMouseMove", 90, 90);
            Assert.AreEqual(new Point(antes.X + 20, antes.Y + 15), f.Location);
            f.Close();
        }

        [Test]
        public void DePagoSinLicenciaLaPide()
        {
            var f = Abrir("paid", "", "");
            var boton = (Button)Con(f, "Validar y continuar");
            boton.PerformClick();
            Assert.AreEqual("Falta la licencia de compra.", Estado(f));
            Assert.IsTrue(boton.Enabled);
            f.Close();
        }

        [Test]
        public void DePagoLaTiendaRechazaLaLicencia()
        {
            var f = Abrir("paid", "", "");
            // Surrounding spaces are deliberate; the test expects the store's rejection message
            // and the progress label to stay at 0%.
            Campo<TextBox>(f, "_licencia").Text = " ABCD-1234 ";
            var boton = (Button)Con(f, "Validar y continuar");
            boton.PerformClick();
            Esperar(() => boton.Enabled);
            Assert.AreEqual("Error: Licencia inválida para esta app.", Estado(f));
            Assert.AreEqual("0%", Campo<Label>(f, "_percent").Text);
            f.Close();
        }

        [Test]
        public void InstalaGratisAbreLaAppYSeCierra()
        {
            // Grande.exe is AppEjemplo.exe with 100000 zero bytes appended, so the zip carries a
            // larger executable inside a subfolder.
            File.WriteAllBytes(Path.Combine(Dir, "Grande.exe"), File.ReadAllBytes(Path.Combine(Dir, "AppEjemplo.exe")).Concat(new byte[100000]).ToArray());
            string zip = CrearZip("app.zip", "AppEjemplo.exe", "dependencias/Grande.exe");
            // The hash is computed from the zip actually served, so the integrity check must pass.
            var f = Abrir("free", Sha256(zip), _web + "/app.zip");
            ((Button)Con(f, "Instalar")).PerformClick();
            // The form closes by itself once the app has been launched.
            Esperar(() => f.IsDisposed);
            string destino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WendigoApps", "prueba");
            Esperar(() => File.Exists(Path.Combine(destino, "app", "app.log")));
            // The app.log under dependencias is expected to contain the /S argument.
            StringAssert.Contains("/S", File.ReadAllText(Path.Combine(destino, "app", "dependencias", "app.log")));
            Assert.IsFalse(File.Exists(Path.Combine(destino, "app.zip")));
        }

        [Test]
        public void ShaDistintoDaError()
        {
            CrearZip("app.zip", "AppEjemplo.exe");
            // The expected hash is not the zip's, so installation must stop with the mismatch
            // error.
            var f = Abrir("free", new string('0', 64), _web + "/app.zip");
            Instalar(f);
            Assert.AreEqual("Error: El archivo no coincide con el original.", Estado(f));
            f.Close();
        }

        [Test]
        public void ZipSinOtroExeQueElLauncherDaError()
        {
            // The zip holds only the launcher's own executable, which must not count as the app to
            // run.
            CrearZip("sinexe.zip", "EvdaZa.exe");
            var f = Abrir("free", "", _web + "/sinexe.zip");
            Instalar(f);
            Assert.AreEqual("Error: La app no tiene un .exe para ejecutar.", Estado(f));
            f.Close();
        }

        LauncherForm Abrir(string pricing, string sha, string url)
        {
            // Values are concatenated into the JSON without escaping, so they must not contain
            // quotes or backslashes.
            File.WriteAllText(Path.Combine(Dir, "launcher.json"), "{\"app_id\":\"prueba\",\"name\":\"Prueba\",\"version\":\"2.1\",\"sha256\":\"" + sha +
                "\",\"download_url\":\"" + url + "\",\"pricing\":\"" + pricing + "\",\"web\":\"" + _web + "\"}");
            var f = new LauncherForm();
            f.Show();
            // Returns once the form has left its initial loading status, meaning launcher.json has
            // been processed.
            Esperar(() => Estado(f) != "Cargando launcher...");
            return f;
        }

        static void Instalar(Form f)
        {
            var boton = (Button)Con(f, "Instalar");
            boton.PerformClick();
            // The button is disabled while work runs, so its re-enabling marks the end of the
            // attempt, whether it succeeded or failed.
            Esperar(() => boton.Enabled);
        }

        string CrearZip(string nombre, params string[] entradas)
        {
            string ruta = Path.Combine(_carpeta, nombre);
            // Deleting first is required because ZipArchiveMode.Create fails on an existing file.
            File.Delete(ruta);
            using (ZipArchive z = ZipFile.Open(ruta, ZipArchiveMode.Create))
                foreach (string e in entradas) z.CreateEntryFromFile(Path.Combine(Dir, Path.GetFileName(e)), e);
            return ruta;
        }

        static string Sha256(string ruta)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(File.ReadAllBytes(ruta)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Polls the condition every 20 ms and fails the test after 60 seconds.
        /// </summary>
        static void Esperar(Func<bool> hecho)
        {
            var reloj = Stopwatch.StartNew();
            while (!hecho())
            {
                if (reloj.Elapsed.TotalSeconds > 60) Assert.Fail("Tiempo agotado");
                // DoEvents pumps the form's messages so its UI-thread work and callbacks can
                // progress while the test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static T Campo<T>(Form f, string nombre)
        {
            // Reads a private instance field of LauncherForm by name. A name that does not exist
            // gives a null FieldInfo and the call throws.
            return (T)typeof(LauncherForm).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        static string Estado(Form f) { return Campo<Label>(f, "_status").Text; }

        /// <summary>
        /// Depth-first search for the first control whose Text matches exactly; returns null when
        /// none does.
        /// </summary>
        static Control Con(Control c, string texto)
        {
            foreach (Control h in c.Controls)
            {
                if (h.Text == texto) return h;
                Control n = Con(h, texto);
                if (n != null) return n;
            }
            return null;
        }

        static void Raton(Control c, string metodo, int x, int y)
        {
            // Calls the protected mouse handler directly with a single left-button event at
            // coordinates relative to the control, with no real input.
            typeof(Control).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }
    }
}

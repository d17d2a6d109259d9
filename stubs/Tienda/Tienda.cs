// Sustituto de la tienda (launcher-store.example) para probar el launcher en esta máquina:
// sirve los zips de las apps desde una carpeta y la API de licencias, que rechaza siempre
// (hace de servidor de licencias: ninguna licencia, ajuste ni archivo la hace aceptar).
// Uso: mono Tienda.exe <puerto> <carpeta>   (escucha solo en 127.0.0.1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Tienda
{
    static class Program
    {
        const string ApiInfo = "/api/launcher/info/";

        static void Main(string[] args)
        {
            string carpeta = Path.GetFullPath(args[1]);
            string prefijo = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            var http = new HttpListener();
            http.Prefixes.Add(prefijo);
            http.Start();
            Console.WriteLine("Tienda en " + prefijo + ", sirviendo " + carpeta);
            while (true)
            {
                HttpListenerContext ctx = http.GetContext();
                try { Atender(ctx, carpeta); ctx.Response.Close(); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); ctx.Response.Abort(); }
            }
        }

        static void Atender(HttpListenerContext ctx, string carpeta)
        {
            string ruta = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            byte[] cuerpo;
            if (ruta.StartsWith(ApiInfo))
            {
                // Sin download_url: la licencia no es válida para esta app.
                var o = new Dictionary<string, object> { { "app_id", ruta.Substring(ApiInfo.Length) }, { "valida", false } };
                cuerpo = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(o));
                ctx.Response.ContentType = "application/json; charset=utf-8";
            }
            else
            {
                string archivo = Path.Combine(carpeta, ruta.TrimStart('/'));
                if (!File.Exists(archivo)) { ctx.Response.StatusCode = 404; return; }
                cuerpo = File.ReadAllBytes(archivo);
            }
            ctx.Response.ContentLength64 = cuerpo.Length;
            ctx.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
        }
    }
}

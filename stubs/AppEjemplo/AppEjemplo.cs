// Sustituto de una app vendida en la tienda: cada vez que se ejecuta añade a app.log, a su lado,
// una línea con sus argumentos. Así se ve que el launcher la abrió y, con /S desde dependencias/, que la instaló.
using System;
using System.IO;

namespace AppEjemplo
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.log"), "ejecutada " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}

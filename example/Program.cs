/*
 * Takes a code and an output path, passes them to ServiceFormats.CreateFormatPDF, downloads the
 * result by its token, writes the bytes to that path and prints the token.
 */
using System;
using System.IO;
using domain.files;

namespace Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Uso: Example.exe CODIGO salida.pdf");
                return 1;
            }
            var formato = ServiceFormats.CreateFormatPDF(args[0], Path.GetFileName(args[1]), "");
            File.WriteAllBytes(args[1], ServiceFiles.Download(formato.token).content);
            Console.WriteLine(formato.token);
            return 0;
        }
    }
}

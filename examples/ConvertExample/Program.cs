// Converts a PDF or DXF file to JPEG files: ConvertExample <input.pdf|input.dxf> <outputFolder> [dpi]
using System;
using System.IO;

if (args.Length < 2)
{
    Console.WriteLine("usage: ConvertExample <input.pdf|input.dxf> <outputFolder> [dpi]");
    return 1;
}

int dpi = args.Length > 2 ? int.Parse(args[2]) : 150;
Converter.ConvertToJpg(args[0], args[1], dpi);
foreach (string file in Directory.GetFiles(args[1], "*.jpg"))
    Console.WriteLine(file);
return 0;

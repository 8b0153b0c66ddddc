using System;
using System.IO;

namespace EllaNex.TerminalInstaller
{
     /// <summary>
     /// Card for package file content.
     /// </summary>
     internal class PackageFile
     {
          public override string ToString()
          {
               // Drops directory and last extension: "dir/app.v2.zip" displays as "app.v2".
               return Path.GetFileNameWithoutExtension(FullName);
          }
          public String FullName { get; set; }
     }
}

/*
 * Builds package files for the tests as zip archives made with DotNetZip. Each package has an
 * optional package.xml entry and one entry per image name. The image bytes come from Image, so a
 * test can rebuild the bytes it expects from the name alone and compare them with an extracted
 * file.
 */
using System.IO;
using System.Text;
using Ionic.Zip;

namespace EllaNex.Tests
{
    // Makes package files (.idppkg) for the tests
    internal static class Packages
    {
        public static string Create(string directory, string name, string packageXml, params string[] imageNames)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name + ".idppkg");
            using (ZipFile zipFile = new ZipFile())
            {
                // Passing null leaves package.xml out entirely, which is how the tests get
                // packages that use the defaults.
                if (packageXml != null)
                {
                    zipFile.AddEntry("package.xml", packageXml, Encoding.UTF8);
                }
                foreach (string imageName in imageNames)
                {
                    // Names are added as given, so a name such as "../x.bin" gives an entry that
                    // points outside the extraction folder.
                    zipFile.AddEntry(imageName, Image(imageName));
                }
                zipFile.Save(path);
            }
            return path;
        }

        // Image bytes that differ with the name, every byte value included
        public static byte[] Image(string imageName)
        {
            // For "ARMBase-1.0.bin" (15 characters) this gives 850 bytes, with byte i equal to (i
            // * 7 + 15) mod 256. Seven is odd, so any 256 consecutive values of i cover all byte
            // values, and the length is always at least 700.
            byte[] bytes = new byte[700 + imageName.Length * 10];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(i * 7 + imageName.Length);
            }
            return bytes;
        }
    }
}

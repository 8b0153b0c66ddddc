/*
 * Tests the library parts on their own: the CRC-16 checksum, password encryption, firmware image
 * naming and collecting, and package reading. xUnit makes a new instance for each test, so each
 * test gets its own temporary directory under a fresh Guid. Dispose removes that directory, but
 * only when a test created it. The package tests build their zip files with Packages.Create, and
 * the protected boot password test writes its CSV file beside the library and deletes it again.
 */
using System;
using System.IO;
using System.Text;
using EllaNex.Common;
using EllaNex.SerialLoader;
using Xunit;

namespace EllaNex.Tests
{
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// Only the package test writes here, which is why Dispose checks that the directory
        /// exists.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "LibraryTests-" + Guid.NewGuid());

        public void Dispose()
        {
            if (Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
        }

        [Fact]
        public void Crc16OfATIsTheChecksumTheVerifierSends()
        {
            Crc16 crc = new Crc16(InitialCrcValue.NonZero1);
            // The checksum of the two ASCII bytes must equal the value the Verifier sends, so both
            // use the same start value.
            Assert.Equal(0x3983, crc.ComputeChecksum(Encoding.ASCII.GetBytes("AT")));
            // Empty input must not throw and gives 0xFFFF.
            Assert.Equal(0xFFFF, crc.ComputeChecksum(new byte[0]));
        }

        [Fact]
        public void PasswordRoundTripsAndGivesEmptyForBadInput()
        {
            string encrypted = Password.Encrypt("secret");
            Assert.NotEqual("secret", encrypted);
            Assert.Equal("secret", Password.Decrypt(encrypted));
            // Null input, text that is not base64, and base64 that is not a valid ciphertext all
            // give an empty string instead of an exception.
            Assert.Equal(string.Empty, Password.Decrypt(null));
            Assert.Equal(string.Empty, Password.Decrypt("not base64!"));
            Assert.Equal(string.Empty, Password.Decrypt(Convert.ToBase64String(new byte[128])));

            // The key pair is in the user's key store, not in the library
            byte[] library = File.ReadAllBytes(typeof(Password).Assembly.Location);
            Assert.DoesNotContain("<RSAKeyValue>", Encoding.Unicode.GetString(library) + Encoding.Unicode.GetString(library, 1, library.Length - 1));
        }

        [Fact]
        public void FirmwareImagesReplaceAnImageOfTheSameType()
        {
            FirmwareImages images = new FirmwareImages();
            // The test expects false from the first call and true from the second, which brings a
            // second ARMBase image from another folder.
            Assert.False(images.AddFiles(new[] { "/p/ARMBase-1.0.bin", "/p/FileSystem-2.bin" }, true));
            Assert.True(images.AddFile("/q/ARMBase-1.1.bin", false));

            // The newer ARMBase replaces the older one by type, so the count stays at two and
            // version 1.1 wins.
            Assert.Equal(2, images.Count);
            Assert.Equal("1.1", images[FirmwareImage.ImageType.ARMBase].Version);
            // The replacing image came in with false, so only the FileSystem image from the first
            // call is still among the selected files.
            Assert.Equal(new[] { "/p/FileSystem-2.bin" }, images.GetSelectedFiles());
            Assert.Contains("/q/ARMBase-1.1.bin", images.GetFiles());
        }

        [Fact]
        public void FirmwareImageNamesTheirTypeOrAreRefused()
        {
            // The name is the type, a dash and the version, and the version may hold several dots.
            FirmwareImage image = new FirmwareImage("/p/DSPConfiguration-3.2.1.bin");
            Assert.Equal(FirmwareImage.ImageType.DSPConfiguration, image.Type);
            Assert.Equal("3.2.1", image.Version);
            // An unknown type name or a name without a version is refused with LoaderException.
            Assert.Throws<LoaderException>(() => new FirmwareImage("/p/Kernel-1.0.bin"));
            Assert.Throws<LoaderException>(() => new FirmwareImage("/p/ARMBase.bin"));
        }

        [Fact]
        public void PackageReadsItsXmlAndImages()
        {
            // Both bootPassword elements are read, in document order, and the luaFramework
            // attribute sets LuaFramework.
            string path = Packages.Create(_directory, "lua", "<package luaFramework=\"true\"><bootPassword>one</bootPassword><bootPassword>two</bootPassword></package>",
                "ARMBase-1.0.bin", "FileSystem-7.img");
            Package package = new Package(path);
            Assert.True(package.LuaFramework);
            Assert.Equal(new[] { "one", "two" }, package.BootPasswords);

            // ExtractImages returns the paths it wrote; each file's bytes must match what
            // Packages.Image made for that name.
            string[] files = package.ExtractImages(Path.Combine(_directory, "out"));
            Assert.Equal(2, files.Length);
            Assert.Equal(Packages.Image("ARMBase-1.0.bin"), File.ReadAllBytes(Path.Combine(_directory, "out", "ARMBase-1.0.bin")));

            // A package with no package.xml gives the defaults: LuaFramework false and an empty
            // password list.
            Package plain = new Package(Packages.Create(_directory, "plain", null, "ARMBase-1.0.bin"));
            Assert.False(plain.LuaFramework);
            Assert.Empty(plain.BootPasswords);

            // An image named outside the directory is refused
            Package outside = new Package(Packages.Create(_directory, "outside", null, "../ARMAux-1.bin"));
            // An entry named "../ARMAux-1.bin" would resolve outside the output directory, so
            // ExtractImages throws.
            Assert.Throws<LoaderException>(() => outside.ExtractImages(Path.Combine(_directory, "out")));
        }

        [Fact]
        public void ProtectedBootPasswordIsTheTerminalsOwn()
        {
            // The CSV is looked up beside the library, so the test writes it there and deletes it
            // in the finally block.
            string csvPath = Path.Combine(Path.GetDirectoryName(typeof(Package).Assembly.Location), "ProtectedBootPasswords.csv");
            // No file yet, so the lookup gives null.
            Assert.Null(Package.GetProtectedBootPassword("70000001"));
            // Each line is an ID, a comma and an encrypted password; the lookup must decrypt the
            // line that matches.
            File.WriteAllText(csvPath, "70000001," + Password.Encrypt("first") + "\r\n70000002," + Password.Encrypt("second") + "\r\n");
            try
            {
                Assert.Equal("second", Package.GetProtectedBootPassword("70000002"));
                Assert.Null(Package.GetProtectedBootPassword("70000003"));
                // An unknown ID and an empty ID both give null.
                Assert.Null(Package.GetProtectedBootPassword(""));
            }
            finally
            {
                File.Delete(csvPath);
            }
        }
    }
}

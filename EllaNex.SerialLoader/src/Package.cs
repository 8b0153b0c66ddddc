/*
 * Opens a zipped firmware package and reads from its optional package.xml a framework flag and a
 * list of boot passwords. ExtractImages later reopens the archive and writes every other entry
 * into a directory, refusing any entry whose path would fall outside it. GetProtectedBootPassword
 * looks up a per-terminal password in a CSV beside the assembly. Loader uses all three while
 * loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Ionic.Zip;

namespace EllaNex.SerialLoader
{
	// A package (.idppkg): a zip of firmware images, with an optional package.xml at its root
	public class Package
	{
		private const string PACKAGEXML = "package.xml";
		private const string PROTECTEDBOOTPASSWORDS = "ProtectedBootPasswords.csv";

		private string _path;

		public bool LuaFramework { get; private set; }

		public string[] BootPasswords { get; private set; }

		public Package (string path)
		{
			_path = path;
			// An empty default lets callers add the passwords directly, even when the package has
			// no package.xml.
			BootPasswords = new string[0];

			using (ZipFile zipFile = ZipFile.Read (path)) {
				ZipEntry entry = zipFile [PACKAGEXML];
				if (entry == null) {
					return;
				}

				XmlDocument document = new XmlDocument ();
				using (Stream stream = entry.OpenReader ()) {
					document.Load (stream);
				}

				bool luaFramework;
				// A missing or unparsable attribute leaves the flag false.
				Boolean.TryParse (document.DocumentElement.GetAttribute ("luaFramework"), out luaFramework);
				LuaFramework = luaFramework;

				List<string> bootPasswords = new List<string> ();
				// Reads the root's child elements named bootPassword, keeping their document
				// order.
				foreach (XmlNode node in document.DocumentElement.SelectNodes ("bootPassword")) {
					bootPasswords.Add (node.InnerText);
				}
				BootPasswords = bootPasswords.ToArray ();
			}
		}

		// Extract the firmware images into the directory given
		public string[] ExtractImages (string directory)
		{
			List<string> filenames = new List<string> ();
			// The trailing separator stops a sibling such as "/tmp/ab2" from passing as inside
			// "/tmp/ab".
			string fullDirectory = Path.GetFullPath (directory).TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

			using (ZipFile zipFile = ZipFile.Read (_path)) {
				foreach (ZipEntry entry in zipFile) {
					// package.xml is metadata, so it is not extracted as an image.
					if (!entry.IsDirectory && entry.FileName != PACKAGEXML) {
						// An image stays inside the directory
						if (!Path.GetFullPath (Path.Combine (directory, entry.FileName)).StartsWith (fullDirectory, StringComparison.Ordinal)) {
							throw new LoaderException ("image outside the package directory: " + entry.FileName);
						}
						entry.Extract (directory, ExtractExistingFileAction.OverwriteSilently);
						filenames.Add (Path.Combine (directory, entry.FileName));
					}
				}
			}
			return filenames.ToArray ();
		}

		// Boot password kept for the terminal in ProtectedBootPasswords.csv beside this assembly
		public static string GetProtectedBootPassword (string terminalID)
		{
			if (String.IsNullOrEmpty (terminalID)) {
				return null;
			}

			string csvPath = Path.Combine (Path.GetDirectoryName (typeof (Package).Assembly.Location), PROTECTEDBOOTPASSWORDS);
			if (!File.Exists (csvPath)) {
				return null;
			}

			foreach (string line in File.ReadAllLines (csvPath)) {
				// Only the first comma splits, so the second field may itself contain commas. The
				// ID must match exactly after trimming.
				string[] parts = line.Split (new char[] { ',' }, 2);
				if (parts.Length == 2 && parts [0].Trim () == terminalID) {
					return Password.Decrypt (parts [1].Trim ());
				}
			}
			return null;
		}
	}
}

/*
 * Describes one firmware image file by parsing its type and version from the file name, and
 * rejects names that don't fit.
 */
namespace EllaNex.SerialLoader {

  using System;
  using System.IO;
  using System.Text.RegularExpressions;

  // A firmware image file, named <ImageType>-<version>.<ext>
  public class FirmwareImage {

    public enum ImageType {
      DSPBoot,
      DSPApplication,
      DSPConfiguration,
      AVRBoot,
      AVRApplication,
      AVREMS,
      ARMBoot,
      ARMBase,
      ARMAux,
      FileSystem,
    }

    /// <summary>
    /// For example, "ARMBase-2.1.0.bin" gives type "ARMBase" and version "2.1.0". Backtracking
    /// leaves only the last dot-free segment as the extension.
    /// </summary>
    private static Regex _filenameRegex = new Regex(@"^(?<type>[A-Za-z]+)-(?<version>[^\s]+)\.[^.\s]+$");

    public FirmwareImage(string filename) {
      Match match = _filenameRegex.Match(Path.GetFileName(filename));
      ImageType type;
      // The type must spell an ImageType name exactly, since the parse is case-sensitive.
      if (!match.Success || !Enum.TryParse(match.Groups["type"].Value, out type)) {
        throw new LoaderException("not a firmware image: " + filename);
      }
      this.Filename = filename;
      this.Type = type;
      this.Version = match.Groups["version"].Value;
    }

    public string Filename { get; private set; }

    public ImageType Type { get; private set; }

    public string Version { get; private set; }

    /// <summary>
    /// Loader loads only images whose flag is set.
    /// </summary>
    public bool EnableLoad { get; set; }
  }
}

/*
 * Holds at most one firmware image per image type, keyed by the type each FirmwareImage reports
 * for its file, and lists all or only the load-enabled filenames.
 */
namespace EllaNex.SerialLoader {

  using System.Collections.Generic;

  public class FirmwareImages : Dictionary<FirmwareImage.ImageType, FirmwareImage> {

    /// <summary>
    /// Returns true if any file replaced an image of the same type; a later file in the array wins
    /// over an earlier one of that type.
    /// </summary>
    public bool AddFiles(string[] filenames, bool selected) {
      bool replace = false;
      foreach (string filename in filenames) {
        replace |= this.AddFile(filename, selected);
      }
      return replace;
    }

    public string[] GetFiles() {
      List<string> filenames = new List<string>();
      foreach (FirmwareImage image in this.Values) {
        filenames.Add(image.Filename);
      }
      return filenames.ToArray();
    }

    /// <summary>
    /// Only images whose EnableLoad is set, in dictionary enumeration order.
    /// </summary>
    public string[] GetSelectedFiles() {
      List<string> filenames = new List<string>();
      foreach (FirmwareImage image in this.Values) {
        if (image.EnableLoad) {
          filenames.Add(image.Filename);
        }
      }
      return filenames.ToArray();
    }

    /// <summary>
    /// Any image of the same type is removed first, since Add throws on a duplicate key; the return
    /// value tells whether that happened.
    /// </summary>
    public bool AddFile(string filename, bool selected) {
      FirmwareImage image = new FirmwareImage(filename);
      image.EnableLoad = selected;
      bool replace = this.ContainsKey(image.Type);
      if (replace) {
        this.Remove(image.Type);
      }
      this.Add(image.Type, image);
      return replace;
    }
  }
}

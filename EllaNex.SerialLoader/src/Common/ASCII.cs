namespace EllaNex.Common {

  // Control characters sent to the terminal
  public static class ASCII {
    /// <summary>
    /// Loader writes these as single raw bytes through Send(byte).
    /// </summary>
    public const byte STX = 0x02; // ^B (Control-B)
    public const byte DC2 = 0x12; // ^R (Control-R)
  }
}

/*
 * Computes a 16-bit CRC over a whole byte array, bit by bit, starting from the value chosen at
 * construction.
 */
namespace EllaNex.Common {

  public enum InitialCrcValue {
    NonZero1 = 0xFFFF,
  }

  // CRC-16 CCITT (polynomial 0x1021, most significant bit first)
  public class Crc16 {
    private const ushort POLYNOMIAL = 0x1021;

    private ushort _initialValue;

    public Crc16(InitialCrcValue initialValue) {
      _initialValue = (ushort)initialValue;
    }

    public ushort ComputeChecksum(byte[] bytes) {
      ushort crc = _initialValue;
      foreach (byte b in bytes) {
        // Each byte enters the top half of the register, and its eight bits are shifted out one at
        // a time.
        crc ^= (ushort)(b << 8);
        for (int bit = 0; bit < 8; bit++) {
          crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ POLYNOMIAL) : (ushort)(crc << 1);
        }
      }
      return crc;
    }
  }
}

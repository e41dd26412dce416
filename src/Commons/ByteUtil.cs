/*
 * Converts between integers and little-endian byte arrays whatever the host's byte order,
 * reversing bytes only on big-endian hosts.
 */
namespace TraceTrainerNet8.Commons
{
    public static class ByteUtil
    {
        private static readonly bool isLittleEndian = BitConverter.IsLittleEndian;

        public static byte[] Get2Bytes(this int i)
        {
            // The int is cut to its low 16 bits: 70000 gives 4464, and 258 gives the bytes 0x02,
            // 0x01.
            var result = BitConverter.GetBytes((ushort)i);

            if (!isLittleEndian)
            {
                return result.Reverse().ToArray();
            }
            else
            {
                return result;
            }
        }

        public static Int32 GetUint(byte[] bytes)
        {
            byte[] temp;

            if (!isLittleEndian)
            {
                temp = bytes.Reverse().ToArray();
            }
            else
            {
                temp = bytes;
            }

            Int32 resultData = 0;

            // Only lengths 1, 2 and 4 are decoded; any other length, empty included, returns 0.
            switch (temp.Length)
            {
                case 1:
                    resultData = temp[0];
                    break;
                case 2:
                    resultData = BitConverter.ToUInt16(temp);
                    break;
                case 4:
                    // Four-byte values above int.MaxValue wrap negative in an unchecked context,
                    // so FF FF FF FF gives -1.
                    resultData = (Int32)BitConverter.ToUInt32(temp);
                    break;
            }

            return resultData;
        }

        public static Int32 GetInt(byte[] bytes)
        {
            byte[] temp;

            if (!isLittleEndian)
            {
                temp = bytes.Reverse().ToArray();
            }
            else
            {
                temp = bytes;
            }

            Int32 resultData = 0;

            switch (temp.Length)
            {
                case 1:
                    resultData = temp[0];
                    // A single byte is read as two's complement: 0xFF gives 255 - 256 = -1, and
                    // 0x7F stays 127.
                    if (resultData > 127)
                    {
                        resultData -= 256;
                    }
                    break;
                case 2:
                    resultData = BitConverter.ToInt16(temp);
                    break;
                case 4:
                    resultData = BitConverter.ToInt32(temp);
                    break;
            }

            return resultData;
        }
    }
}

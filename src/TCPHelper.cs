using System;
using System.Globalization;
using System.Text;

namespace nsNimbusAlarmSource {

    /// <summary>
    /// An Alarmus payload is a row of fields, each the value's text (numbers in decimal) in code
    /// page 437, ended by one zero byte.
    /// </summary>
    public class TCPHelper
    {
        static Encoding encoding = Encoding.GetEncoding("IBM437");

        public static void StringtoStringPacket(ref Byte[] pPacket, ref int iSize, string sValue)
        {
            iSize += encoding.GetBytes(sValue, 0, sValue.Length, pPacket, iSize);
            pPacket[iSize++] = 0;
        }

        public static void Int32toStringPacket(ref Byte[] pPacket, ref int iSize, int iValue)
        {
            StringtoStringPacket(ref pPacket, ref iSize, iValue.ToString(CultureInfo.InvariantCulture));
        }

        public static void UInt32toStringPacket(ref Byte[] pPacket, ref int iSize, UInt32 ulValue)
        {
            StringtoStringPacket(ref pPacket, ref iSize, ulValue.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Takes the field at iPacketUpto, up to its zero byte or iPacketLength, and steps past it.
        /// sDefault is given where no field is left.
        /// </summary>
        public static void PacketStringToString(ref Byte[] pPacket, ref int iPacketUpto, int iPacketLength, out string sValue, string sDefault)
        {
            if (iPacketUpto >= iPacketLength)
            {
                sValue = sDefault;
                return;
            }
            int iEnd = Array.IndexOf(pPacket, (Byte) 0, iPacketUpto, iPacketLength - iPacketUpto);
            if (iEnd < 0)
            {
                iEnd = iPacketLength;
            }
            sValue = encoding.GetString(pPacket, iPacketUpto, iEnd - iPacketUpto);
            iPacketUpto = iEnd + 1;
        }

        public static void PacketStringToInt32(ref Byte[] pPacket, ref int iPacketUpto, int iPacketLength, out int iValue, int iDefault)
        {
            string sValue;
            PacketStringToString(ref pPacket, ref iPacketUpto, iPacketLength, out sValue, "");
            if (!int.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out iValue))
            {
                iValue = iDefault;
            }
        }

        public static void PacketStringToUInt32(ref Byte[] pPacket, ref int iPacketUpto, int iPacketLength, out UInt32 ulValue, UInt32 ulDefault)
        {
            string sValue;
            PacketStringToString(ref pPacket, ref iPacketUpto, iPacketLength, out sValue, "");
            if (!UInt32.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulValue))
            {
                ulValue = ulDefault;
            }
        }

        /// <summary>
        /// The C time_t: whole seconds since 1970-01-01 UTC.
        /// </summary>
        public static UInt32 GetCstyleTimeFormat(DateTime TimeStamp)
        {
            return (UInt32) (TimeStamp.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}

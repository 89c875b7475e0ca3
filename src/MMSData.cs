using System;
using System.Collections;
using System.Text;

namespace DalviRel.Security
{
    /// <summary>
    /// The membership record kept on the box. PackToString writes its fields in a fixed order as
    /// upper-case hex and pads the rest with 'F'.
    /// </summary>
    public class MMSData
    {
        public const string NoESN = "FFFFFFFFFFFF";
        private const int EsnBytes = 12;
        private const int NameBytes = 32;
        private const int FlagBytes = 5;
        private const int PackedLength = 4 * 16 + 4 + 2 * EsnBytes + 2 * NameBytes + 2 + 2 * FlagBytes;

        public DateTime FirstUseDate;
        public short TotalShotsTaken;
        public DateTime TotalShotsTakenLastUpdatedDate;
        public DateTime MembershipPackDate;
        public DateTime MembershipExpireDate;
        public string ESNVerificationCode = NoESN;
        public string MemberLastName = "";
        public bool Registered;
        public BitArray FeatureFlags = new BitArray(FlagBytes * 8);

        public MMSData MmsDataStruct
        {
            get
            {
                MMSData copy = (MMSData)MemberwiseClone();
                copy.FeatureFlags = new BitArray(FeatureFlags);
                return copy;
            }
        }

        public MMSData SetData
        {
            set
            {
                FirstUseDate = value.FirstUseDate;
                TotalShotsTaken = value.TotalShotsTaken;
                TotalShotsTakenLastUpdatedDate = value.TotalShotsTakenLastUpdatedDate;
                MembershipPackDate = value.MembershipPackDate;
                MembershipExpireDate = value.MembershipExpireDate;
                ESNVerificationCode = value.ESNVerificationCode;
                MemberLastName = value.MemberLastName;
                Registered = value.Registered;
                FeatureFlags = new BitArray(value.FeatureFlags);
            }
        }

        public string PackToString()
        {
            return PackToString(1024);
        }

        public string PackToString(int size)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DateTime date in new[] { FirstUseDate, TotalShotsTakenLastUpdatedDate, MembershipPackDate, MembershipExpireDate })
                sb.Append(date.Ticks.ToString("X16"));
            sb.Append(((ushort)TotalShotsTaken).ToString("X4"));
            bool noEsn = string.IsNullOrEmpty(ESNVerificationCode) || ESNVerificationCode == NoESN;
            AppendText(sb, noEsn ? "" : ESNVerificationCode, EsnBytes);
            AppendText(sb, MemberLastName ?? "", NameBytes);
            sb.Append(Registered ? "01" : "00");
            byte[] flags = new byte[FlagBytes];
            for (int i = 0; i < FeatureFlags.Length && i < FlagBytes * 8; i++)
                if (FeatureFlags[i])
                    flags[i / 8] |= (byte)(1 << (i % 8));
            foreach (byte b in flags)
                sb.Append(b.ToString("X2"));
            return sb.ToString().PadRight(size, 'F');
        }

        /// <summary>
        /// Returns "" on success, else the reason the string is not a record.
        /// </summary>
        public string UnpackFromString(string data)
        {
            data = (data ?? "").TrimEnd('\0');
            if (data.Length < PackedLength)
                return "MMS data is too short: " + data.Length + " of " + PackedLength + " characters";
            for (int i = 0; i < data.Length; i++)
                if (!Uri.IsHexDigit(data[i]))
                    return "MMS data is not hex at " + i;

            DateTime[] dates = new DateTime[4];
            try
            {
                for (int i = 0; i < dates.Length; i++)
                    dates[i] = new DateTime(Convert.ToInt64(data.Substring(i * 16, 16), 16));
            }
            catch (ArgumentOutOfRangeException)
            {
                return "MMS data holds a date out of range";
            }

            int pos = 64;
            FirstUseDate = dates[0];
            TotalShotsTakenLastUpdatedDate = dates[1];
            MembershipPackDate = dates[2];
            MembershipExpireDate = dates[3];
            TotalShotsTaken = (short)Convert.ToUInt16(data.Substring(pos, 4), 16);
            pos += 4;
            string esn = ReadText(data, ref pos, EsnBytes);
            ESNVerificationCode = esn.Length == 0 ? NoESN : esn;
            MemberLastName = ReadText(data, ref pos, NameBytes);
            Registered = data.Substring(pos, 2) != "00";
            pos += 2;
            byte[] flags = new byte[FlagBytes];
            for (int i = 0; i < FlagBytes; i++, pos += 2)
                flags[i] = Convert.ToByte(data.Substring(pos, 2), 16);
            FeatureFlags = new BitArray(flags);
            return "";
        }

        private static void AppendText(StringBuilder sb, string text, int bytes)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            for (int i = 0; i < bytes; i++)
                sb.Append(i < raw.Length ? raw[i].ToString("X2") : "FF");
        }

        private static string ReadText(string data, ref int pos, int bytes)
        {
            byte[] raw = new byte[bytes];
            int length = 0;
            for (int i = 0; i < bytes; i++, pos += 2)
            {
                raw[i] = Convert.ToByte(data.Substring(pos, 2), 16);
                if (raw[i] != 0xFF && length == i)
                    length++;
            }
            return Encoding.UTF8.GetString(raw, 0, length);
        }
    }

    /// <summary>
    /// The membership server encodes a record's bytes with the unit's ESN: XOR with the key bytes
    /// repeated. The same call encodes and decodes.
    /// </summary>
    public static class Decode
    {
        public static void GetMembershipInfo(ref byte[] info, ref byte[] key)
        {
            if (key == null || key.Length == 0)
                return;
            for (int i = 0; i < info.Length; i++)
                info[i] ^= key[i % key.Length];
        }
    }
}

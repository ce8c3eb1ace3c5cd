/*
 * Parses one SMBIOS structure from a raw table. A formatted area, whose first two bytes give type
 * and length, is followed by zero-terminated ASCII strings ending in an extra zero. Parse returns
 * the structure and, through iNext, the offset just past its string table, which SMBIOSManager
 * uses to step to the next structure.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace appupdatercore.utility
{
    public class SMBIOSStructure
    {
        public int Type { get; private set; }
        public int Length { get; private set; }
        /// <summary>
        /// Holds the whole formatted area, type and length bytes included, so offsets match the
        /// ones the SMBIOS standard uses.
        /// </summary>
        public byte[] Content { get; private set; }
        public SortedList<int, string> Strings { get; private set; }

        private SMBIOSStructure()
        {
            this.Strings = new SortedList<int, string>();
        }

        /// <summary>
        /// The byte at offset is a one-based string number, and zero means no string. Offsets below
        /// 4 are refused because they fall in the header.
        /// </summary>
        public string GetStringAtPointer(int offset)
        {
            if (offset < 4 || offset >= Content.Length)
                throw new IndexOutOfRangeException("Offset " + offset + " not found in structure");
            int i = Content[offset];
            if (i == 0x00)
                return null;
            if (!Strings.ContainsKey(i))
                throw new KeyNotFoundException("Key " + i + " not found in string table");
            return Strings[i];
        }

        public static SMBIOSStructure Parse(byte[] raw, int iStart, out int iNext)
        {
            iNext = iStart; // default value just in case of catastrophic failure

            int i = iStart;
            var s = new SMBIOSStructure();

            s.Type = raw[i++];
            s.Length = raw[i++];
            // Refuses a length shorter than the 4-byte header, or one that would run past the
            // buffer.
            if (s.Length < 4 || s.Length > raw.Length - i)
            {
                throw new Exception("Header was malformed");
            }
            s.Content = new byte[s.Length];
            Array.Copy(raw, iStart, s.Content, 0, s.Length);

            int key = 1; // string numbers start at one
            i = iStart + s.Length;
            while (true)
            {
                if (i >= raw.Length) throw new Exception("String table was malformed");

                // The string table ends with an extra zero byte
                if (i != iStart + s.Length && raw[i] == 0x00)
                {
                    iNext = i + 1;
                    return s;
                }

                iNext = i;
                while (iNext < raw.Length && raw[iNext] != 0x00)
                {
                    iNext++;
                }
                if (iNext >= raw.Length) throw new Exception("String table was malformed");

                // Keys count up from 1 in the order the strings appear, matching the numbers
                // stored in Content.
                s.Strings.Add(key, Encoding.ASCII.GetString(raw, i, iNext - i));

                key++;

                i = iNext + 1;
            }
        }
    }
}

/*
 * Splits a raw SMBIOS table, read from WMI or a dump file, into a list of SMBIOSStructure objects
 * and answers lookups over them. The constructor walks the buffer by calling SMBIOSStructure.Parse
 * again and again; each call returns where the next structure starts. Lookups then select
 * structures by type and resolve string fields through each structure's string table. The T1_
 * methods read fixed offsets in the first type 1 structure and return trimmed text or null.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;

namespace appupdatercore.utility
{
    /// <summary>
    /// Parses the SMBIOS table.
    /// </summary>
    public class SMBIOSManager
    {
        private readonly byte[] _raw;

        public List<SMBIOSStructure> Structures { get; private set; }

        /// <summary>
        /// The buffer must hold whole structures back to back. Parse runs before any length check,
        /// so an empty buffer fails inside the first Parse call.
        /// </summary>
        private SMBIOSManager(byte[] raw)
        {
            _raw = raw;

            this.Structures = new List<SMBIOSStructure>();

            int i = 0;
            while (true)
            {
                int iNext;
                var s = SMBIOSStructure.Parse(_raw, i, out iNext);
                this.Structures.Add(s);

                i = iNext;
                // Stopping exactly at the end is the only clean exit. Overshooting the end means
                // the last structure claimed more bytes than exist.
                if (i == _raw.Length) break;
                if (i >= _raw.Length) throw new Exception("SMBIOS was malformed");
            }
        }

        /// <summary>
        /// Loads the SMBIOS content from a dump file.
        /// </summary>
        /// <param name="filename">The file must contain the raw SMBIOS table data.
        /// </param>
        public static SMBIOSManager LoadFromFile(string filename)
        {
            var raw = File.ReadAllBytes(filename);
            return new SMBIOSManager(raw);
        }

        //http://social.msdn.microsoft.com/Forums/en/csharplanguage/thread/ac23ec25-9bef-4de9-830c-9a3edcedb20a
        //http://www.dmtf.org/standards/smbios
        public static SMBIOSManager Load()
        {
            // Queries WMI for the raw SMBIOS table and builds the manager from the first result.
            // It returns null when there is no result.
            using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT SMBiosData FROM MSSMBios_RawSMBiosTables"))
            using (ManagementObjectCollection systems = searcher.Get())
            {
                if(systems.Count <= 0 ) return null;
                foreach (ManagementObject obj in systems) 
                {
                    return new SMBIOSManager((byte[])obj["SMBiosData"]);
                }
            }
            return null;
        }

        /// <returns>
        /// null, if the structure lookup has failed
        /// </returns>
        public SMBIOSStructure FindFirstStructure(int type)
        {
            int iNext;
            return FindNextStructure(type, 0, out iNext);
        }

        /// <returns>
        /// null, if the structure lookup has failed
        /// </returns>
        public SMBIOSStructure FindNextStructure(int type, int iStart, out int iNext)
        {
            iNext = iStart;
            while (iNext < Structures.Count)
            {
                if (Structures[iNext].Type == type)
                {
                    return Structures[iNext];
                }
                iNext++;
            }
            return null;
        }

        public SMBIOSStructure[] GetAllStructures()
        {
            return GetAllStructures(null);
        }

        /// <summary>
        /// A null type returns every structure, in table order.
        /// </summary>
        public SMBIOSStructure[] GetAllStructures(int? type)
        {
            var arr = new List<SMBIOSStructure>();
            for (int i = 0; i < Structures.Count; i++)
            {
                if (!type.HasValue || Structures[i].Type == type.Value)
                {
                    arr.Add(Structures[i]);
                }
            }
            return arr.ToArray();
        }

        /// <summary>
        /// A null type searches all structures. It returns true on the first string containing any
        /// entry of finds under the given comparison; an empty finds array gives false.
        /// </summary>
        public bool FindAnyStringInAnyStructureOfType(int? type, string[] finds, StringComparison comparison)
        {
            for (int i = 0; i < Structures.Count; i++)
            {
                if (!type.HasValue || Structures[i].Type == type.Value)
                {
                    for (int iS = 0; iS < Structures[i].Strings.Count; iS++)
                    {
                        var x = Structures[i].Strings.Values[iS];
                        foreach (var find in finds)
                        {
                            if(x.IndexOf(find, comparison)>=0)
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses only the first structure of this type. A zero string number at offset gives null.
        /// An offset below 4 or beyond the structure, or a number not in the string table, throws
        /// from GetStringAtPointer.
        /// </summary>
        public string GetString(int type, int offset)
        {
            var structure = FindFirstStructure(type);
            if(structure == null) return null;
            var value = structure.GetStringAtPointer(offset);
            return (value==null)?null:value.Trim();
        }

        /*
            http://msdn.microsoft.com/en-ph/library/windows/desktop/aa394353.aspx
            http://www.dmtf.org/sites/default/files/standards/documents/DSP0134_2.6.0.pdf
        */
        public string T1_Manufacturer() // Win32_ComputerSystem Manufacturer
        {
            // Type 1 is the SMBIOS System Information structure; the values passed are byte
            // offsets inside its formatted area.
            return GetString(1, 0x04);
        }

        /*
            Win32_ComputerSystem Model    
            http://stackoverflow.com/questions/3132987/getting-manufacturer-and-model-of-computer-using-c-sharp
        */
        public string T1_Product() 
        {
            return GetString(1, 0x05);
        }

        public string T1_Version() // Win32_ComputerSystemProduct Version
        {
            return GetString(1, 0x06);
        }

        public string T1_SerialNumber() // System Serial Number
        {
            return GetString(1, 0x07);
        }
    }
}

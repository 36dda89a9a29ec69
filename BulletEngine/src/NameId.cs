/*
 * Interns names into a global, case-insensitive string table shared by all threads and packs a
 * 16-bit table index with a 16-bit ordinal into one UInt32. Equality, hashing and ordering all use
 * that packed value. Index 3 with ordinal 2, for example, gives 0x00020003. Ordering therefore
 * goes by ordinal first and then by the order in which strings were interned, not alphabetically.
 */
using System;
using System.Collections.Generic;

namespace BulletEngine
{
    public struct NameId : IComparable<NameId>, IEquatable<NameId>
    {
        // low 16 bits: index into the global string table, high 16 bits: ordinal
        private readonly UInt32 FullValue; // bit field to store a reference to a string and its ordinal

        private UInt16 StringIndex
        {
            get { return (UInt16)(FullValue); }
        }

        public UInt16 Ordinal
        {
            get { return (UInt16)((FullValue & 0xFFFF0000) >> 16); }
        }

        /// <summary>
        /// The comparer ignores case, so "Foo" and "foo" get the same index, and the table keeps
        /// whichever spelling was added first.
        /// </summary>
        static Dictionary<String, UInt16> s_StringMap =
            new Dictionary<String, UInt16>(1024, StringComparer.OrdinalIgnoreCase);
        static PartialArray<String> s_StoredStrings = new PartialArray<string>(1024);

        public String GetStringVal()
        {
            return s_StoredStrings[this.StringIndex];
        }

        public NameId(String nameString)
            : this(nameString, 0)
        { }

        public NameId(String nameString, UInt16 ordinal)
        {
            UInt16 stringIndex;

            // One lock covers both the map and the array, so the index assigned and the appended
            // slot stay in step.
            lock (s_StoredStrings)
            {
                if (!s_StringMap.TryGetValue(nameString, out stringIndex))
                {
                    s_StoredStrings.AppendWithResize(nameString);
                    stringIndex = (UInt16)(s_StoredStrings.Length - 1);
                    s_StringMap.Add(nameString, stringIndex);
                }
            }

            FullValue = (UInt32)stringIndex | ((UInt32)ordinal << 16);                        
        }

        int IComparable<NameId>.CompareTo(NameId other)
        {
            return FullValue.CompareTo(other.FullValue);
        }

        bool IEquatable<NameId>.Equals(NameId other)
        {
            return FullValue == other.FullValue;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is NameId))
                return false;

            return ((NameId)obj).FullValue == FullValue;
        }

        public override int GetHashCode()
        {
            return FullValue.GetHashCode();
        }
    }
}

/*
 * Wraps a fixed-size StringBuilder together with a char array of the same size. The array does two
 * jobs: scratch space for StringUtils number formatting, and a copy of the current text for
 * output. Append, Insert, Remove and Replace pass straight to the StringBuilder and return this
 * for chaining. Every output method first copies the text into the array through GetBufferReadOnly
 * and then reads that copy, so the array's contents stay valid only until the next call that
 * writes to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BulletEngine
{
    /// <summary>
    /// A replacement implementation for StringBuilder that is compatible with the Xbox 360.
    /// It modifies a .NET StringBuilder instance that is the appropriate size to avoid
    /// unnecessary resizing.
    /// It provides output methods that write through a reusable character array
    /// instead of allocating.
    /// </summary>
    public class StringBuilderNG
    {
        /// <summary>
        /// Shared scratch space and output copy; its size equals the builder's maximum capacity, so
        /// any current text fits.
        /// </summary>
        private readonly char[] m_CharBuffer;
        private readonly StringBuilder m_StrBuilder;

        internal StringBuilder StringBuilderValue
        {
            get
            { 
                return m_StrBuilder;
            }
        }


        public StringBuilderNG(int capacity)
        {
            m_CharBuffer = new char[capacity];
            // Capacity and maximum capacity are equal, so appending past capacity throws
            // ArgumentOutOfRangeException instead of growing.
            m_StrBuilder = new StringBuilder(capacity, capacity);
        }

        #region Size Info

        public char this[int index]
        {
            get
            {
                return m_StrBuilder[index];
            }
            set
            {
                m_StrBuilder[index] = value;
            }
        }

        public int Length
        {
            get
            {
                return m_StrBuilder.Length;
            }
            set
            {
                // Shrinking truncates; growing pads with '\0' characters, up to the fixed
                // capacity.
                m_StrBuilder.Length = value;
            }
        }

        public int Capacity
        {
            get
            {
                return m_StrBuilder.Capacity;
            }
        }

        #endregion

        #region Manipilate

        public StringBuilderNG Clear()
        {
            // Keeps the allocated storage and resets only the length.
            m_StrBuilder.Length = 0;
            return this;
        }

        public StringBuilderNG AppendInt(int val)
        {
            // itoa writes the digits backwards into m_CharBuffer, reverses them, then appends, so
            // the buffer must hold the sign and every digit (11 characters for int.MinValue).
            StringUtils.itoa(val, 0, m_CharBuffer, m_StrBuilder);
            return this;
        }

        public StringBuilderNG AppendInt(int val, int minLengthZeroPadded)
        {
            // Zeros are appended before the number until the total reaches the minimum, e.g. 7
            // with 3 gives 007.
            StringUtils.itoa(val, minLengthZeroPadded, m_CharBuffer, m_StrBuilder);
            return this;
        }

        public StringBuilderNG AppendFloat(double val, int decimalPlaces)
        {
            // Rounds with Math.Round to the given places, then writes exactly that many fraction
            // digits, e.g. 3.14159 with 2 gives 3.14, and 1.05 with 2 keeps its zero as 1.05.
            StringUtils.ftoa(val, decimalPlaces, m_CharBuffer, m_StrBuilder);
            return this;
        }

        public StringBuilderNG Append(bool val)
        {
            m_StrBuilder.Append(val);
            return this;
        }

        public StringBuilderNG Append(char[] val)
        {
            m_StrBuilder.Append(val);
            return this;
        }

        public StringBuilderNG Append(char[] val, int startIndex, int charCount)
        {
            m_StrBuilder.Append(val, startIndex, charCount);
            return this;
        }

        public StringBuilderNG Append(PartialArray<char> val)
        {
            // Only the first Length characters of the raw array are appended.
            m_StrBuilder.Append(val.GetRawArray(), 0, val.Length);
            return this;
        }

        public StringBuilderNG Append(StringBuilderNG val)
        {
            // Copies val's text into val's own buffer first, then appends from that copy.
            m_StrBuilder.Append(val.GetBufferReadOnly(), 0, val.Length);
            return this;
        }

        public StringBuilderNG Append(char val)
        {
            m_StrBuilder.Append(val);
            return this;
        }

        public StringBuilderNG Append(string val)
        {
            m_StrBuilder.Append(val);
            return this;
        }

        public StringBuilderNG AppendLine()
        {
            m_StrBuilder.AppendLine();
            return this;
        }

        public StringBuilderNG AppendLine(string val)
        {
            m_StrBuilder.AppendLine(val);
            return this;
        }

        public StringBuilderNG Insert(int index, char[] val)
        {
            m_StrBuilder.Insert(index, val);
            return this;
        }

        public StringBuilderNG Insert(int index, string val)
        {
            m_StrBuilder.Insert(index, val);
            return this;
        }

        public StringBuilderNG Remove(int startIndex, int length)
        {
            m_StrBuilder.Remove(startIndex, length);
            return this;
        }

        public StringBuilderNG Replace(char oldChar, char newChar)
        {
            m_StrBuilder.Replace(oldChar, newChar);
            return this;
        }

        public StringBuilderNG Replace(string oldValue, string newValue)
        {
            m_StrBuilder.Replace(oldValue, newValue);
            return this;
        }

        public StringBuilderNG Replace(char oldChar, char newChar, int startIndex, int count)
        {
            m_StrBuilder.Replace(oldChar, newChar, startIndex, count);
            return this;
        }

        public StringBuilderNG Replace(string oldValue, string newValue, int startIndex, int count)
        {
            m_StrBuilder.Replace(oldValue, newValue, startIndex, count);
            return this;
        }

        public void ConsoleWrite()
        {
            Console.Write(GetBufferReadOnly(), 0, this.Length);
        }

        public void StreamWrite(TextWriter writer)
        {
            writer.Write(GetBufferReadOnly(), 0, this.Length);
        }

        public void PartialArrayAppend(PartialArray<char> outputArray)
        {
            outputArray.Append(GetBufferReadOnly(), 0, this.Length);
        }

        /// <summary>
        /// Count is clamped to the characters left after startIndex, e.g. Length 10, startIndex 7
        /// and count 5 appends 3; past the end it becomes 0. outputBuffer is cleared first, so it
        /// must be a different instance from this one.
        /// </summary>
        public void GetSubstring(int startIndex, int count, StringBuilderNG outputBuffer)
        {
            outputBuffer.Clear();
            count = Math.Max(0, Math.Min(count, this.Length - startIndex));

            outputBuffer.Append(GetBufferReadOnly(), startIndex, count);
        }

        public bool BeginsWith(string otherString, bool caseSensitive)
        {
            // A prefix longer than the text can never match; an empty prefix always does.
            if (m_StrBuilder.Length < otherString.Length) return false;

            for (int i = 0; i < otherString.Length; ++i)
            {
                if (caseSensitive)
                {
                    if (m_StrBuilder[i] != otherString[i]) return false;
                }
                else
                {
                    // Case-insensitive comparison upper-cases each character with the invariant
                    // culture.
                    if (Char.ToUpperInvariant(m_StrBuilder[i]) != Char.ToUpperInvariant(otherString[i])) return false;
                }
            }

            return true;
        }

        public bool StrEquals(StringBuilderNG otherString, bool caseSensitive)
        {
            // Different lengths fail at once, so the loop only compares texts of equal length.
            if (m_StrBuilder.Length != otherString.Length) return false;

            for (int i = 0; i < otherString.Length && i < m_StrBuilder.Length; ++i)
            {
                if (caseSensitive)
                {
                    if (m_StrBuilder[i] != otherString[i]) return false;
                }
                else
                {
                    if (Char.ToUpperInvariant(m_StrBuilder[i]) != Char.ToUpperInvariant(otherString[i])) return false;
                }
            }

            return true;
        }

        public bool StrEquals(string otherString, bool caseSensitive)
        {
            if (m_StrBuilder.Length != otherString.Length) return false;

            for (int i = 0; i < otherString.Length && i < m_StrBuilder.Length; ++i)
            {
                if (caseSensitive)
                {
                    if (m_StrBuilder[i] != otherString[i]) return false;
                }
                else
                {
                    if (Char.ToUpperInvariant(m_StrBuilder[i]) != Char.ToUpperInvariant(otherString[i])) return false;
                }
            }

            return true;
        }

        public override string ToString()
        {
            // Allocates a new string from the copied buffer.
            return new string(GetBufferReadOnly(), 0, this.Length);
        }

        #endregion

        #region Internal

        /// <summary>
        /// Copies the builder's characters one by one into the shared array and returns that array
        /// itself, not a copy; callers must read it before any further AppendInt, AppendFloat or
        /// output call overwrites it.
        /// </summary>
        private char[] GetBufferReadOnly()
        {
            for (int index = 0; index < m_StrBuilder.Length; ++index)
            {
                m_CharBuffer[index] = m_StrBuilder[index];
            }
            return m_CharBuffer;
        }

        #endregion
    }
}

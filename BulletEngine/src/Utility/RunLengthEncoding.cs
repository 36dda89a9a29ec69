/*
 * Compresses an array into parallel lists of run values and run lengths, and expands them back.
 * Each length byte stores the run size minus one, so one byte covers runs of 1 to 256 elements.
 */
using System;
using System.Collections.Generic;

namespace BulletEngine.Utility
{
    /// <summary>
    /// Encodes a stream of T into a stream of T and unsigned bytes.
    /// </summary>
    public class RunLengthEncoding<T>
    {
        /// <summary>
        /// Example with an ordinal comparer: a,a,a,b gives values a,b and lengths 2,0. Empty input
        /// leaves both outputs empty.
        /// </summary>
        public static void Encode<EQ>(T[] input, PartialArray<T> outputValues, PartialArray<byte> outputLengths, EQ comparer) where EQ : IEqualityComparer<T>
        {
            outputValues.SetLength(0); outputLengths.SetLength(0);
            if (input.Length == 0) { return; }
            byte repeat = 0; // value of 0 = 1 redundant value
            T val = input[0];
            for (int i = 1; i < input.Length; i++)
            {
                T current = input[i];
                // The repeat < 255 check splits longer runs: 300 equal values encode as runs of
                // 256 and 44, stored as lengths 255 and 43.
                if(comparer.Equals(val, current) && repeat < 255) // use EqualityComparer
                {
                    repeat++;
                }
                else
                {
                    // no match
                    outputValues.AppendWithResize(val);
                    outputLengths.AppendWithResize(repeat);
                    val = current;
                    repeat = 0;
                }
            }

            // process final val
            outputValues.AppendWithResize(val);
            // The loop writes a run only when a new value starts, so the last run is written here.
            outputLengths.AppendWithResize(repeat);
        }

        public static void Decode(
            PartialArray<T> inputValues, 
            PartialArray<byte> inputLengths,
            PartialArray<T> output
        )
        {
            // The two inputs must pair one to one; a length mismatch throws before the output is
            // cleared.
            if(inputValues.Length != inputLengths.Length)
            {
                throw new ArgumentException("input sizes do not match");
            }

            output.SetLength(0);

            if(inputValues.Length == 0) { return; }

            for (int i = 0; i < inputValues.Length; i++)
            {
                T val = inputValues[i];
                // Adds the one back, so a length byte of 2 writes the value three times.
                int len = inputLengths[i] + 1; // value of 0 = 1 redundant value
                for (int j = 0; j < len; j++)
                {
                    output.AppendWithResize(val);
                }
            }
        }
    }
}

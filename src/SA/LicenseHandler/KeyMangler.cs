using System;
using System.Collections.Generic;

namespace Agilent.SA.LicenseHandler
{
    internal static class KeyMangler
    {
        internal static Random GenericRandomSequence { get { return m_genericRandomSequence; } }
        private static Random m_genericRandomSequence = new Random();
        private const int RandowSeed = 1092387456;
        /// <summary>
        /// Each key byte uses only every third slot of an array three times the key length. The
        /// unused slots keep their random values as filler.
        /// </summary>
        private const int ExpansionMultiplier = 3;

        /// <summary>
        ///   returns a list of objects to store away
        /// </summary>
        internal static List<object> MangleKey(byte[] key)
        {
            List<object> retVal = new List<object>();
            int expandedSize = key.Length * ExpansionMultiplier;

            // Fixed seed: DemangleKey rebuilds the same masks from the seed stored in the
            // metadata, so this value must not change while stored keys exist.
            Random randomChippingSequence = new Random(RandowSeed);
            int[] forwardChipping, reverseChipping;
            byte[] forwardByteChipping, reverseByteChipping;
            KeyDemangler.GenerateBasePieces(expandedSize, randomChippingSequence,
                out forwardChipping, out forwardByteChipping, out reverseChipping, out reverseByteChipping);

            int switcher = 0;
            int pv = 0;
            int rpv = expandedSize - 1;
            for (int i = 0; i < key.Length; i++)
            {
                switch (switcher)
                {
                    case 0:
                        forwardChipping[pv] = PutByteInInt(key, i, forwardChipping[pv]);
                        break;
                    case 1:
                        forwardByteChipping[pv] = PutByteInByte(key[i], forwardByteChipping[pv]);
                        break;
                    case 2:
                        reverseChipping[rpv] = PutByteInInt(key, i, reverseChipping[rpv]);
                        break;
                    case 3:
                        reverseByteChipping[rpv] = PutByteInByte(key[i], reverseByteChipping[rpv]);
                        break;
                }
                pv += ExpansionMultiplier;
                rpv -= ExpansionMultiplier;
                switcher++;
                if (switcher > 3)
                    switcher = 0;
            }
            // The list order is metadata, forward int, reverse byte, forward byte, reverse int.
            // DemangleKey reads these positions.
            retVal.Add(new int[3] { key.Length, ExpansionMultiplier, RandowSeed });
            retVal.Add(forwardChipping);
            retVal.Add(reverseByteChipping);
            retVal.Add(forwardByteChipping);
            retVal.Add(reverseChipping);
            return retVal;
        }

        private static byte PutByteInByte(byte key, byte mask)
        {
            // byte pattern mangling only
            return (byte)(key ^ mask);
        }


        /// <summary>
        /// Writes key[i] at bit offset i % 24 and XORs it with the mask. For example, key[1] = 0xAB
        /// is shifted to 0x156 before the XOR.
        /// </summary>
        private static int PutByteInInt(byte[] key, int i, int mask)
        {
            int shift = i % 24;
            int tmp = key[i] << shift;
            return (tmp ^ mask);
        }

        /// <summary>
        ///  Handeling a byte string by words helps mask patterns in license files
        /// </summary>
        /// <param name="bytes"> A protected byte string</param>
        /// <param name="mask"> A Random Mask specific for this session</param>
        /// <returns> The True byte string repersenting domain Authorization</returns>
        internal static byte[] MangleBytes(byte[] bytes, int mask)
        {
            byte[] amask = new byte[4];

            amask[0] = (byte)((mask & 0x000000ff));
            amask[1] = (byte)((mask & 0x0000ff00) >> 8);
            amask[2] = (byte)((mask & 0x00ff0000) >> 16);
            // The long literal keeps 0xff000000 from being an unsigned value whose shift would
            // lose the top byte's intent. For example, mask 0x12345678 gives amask { 0x78, 0x56,
            // 0x34, 0x12 }.
            amask[3] = (byte)((mask & 0xff000000L) >> 24);

            int maskIndex = 0;
            byte[] retVal = new byte[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                retVal[i] = (byte)((bytes[i] ^ amask[maskIndex++]));
                if (maskIndex > 3)
                    maskIndex = 0;
            }

            return retVal;
        }

        /// <summary>
        ///  Handeling an  integer array by words helps mask patterns in license files
        /// </summary>
        /// <param name="ints"> A protected integer array</param>
        /// <param name="mask"> A Random Mask specific for this session</param>
        /// <returns> The True integer array repersenting compressed Licensing keys</returns>
        internal static int[] MangleIntegers(int[] ints, int mask)
        {
            int[] retVal = new int[ints.Length];
            for (int i = 0; i < ints.Length; i++)
            {
                retVal[i] = (ints[i] ^ mask);
            }
            return retVal;
        }
    }
}

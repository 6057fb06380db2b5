using System;
using System.Collections.Generic;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Reverses KeyMangler.MangleKey: the piece order, the seed and the chip stride must match that
    /// method exactly, or every recovered byte comes out wrong without any error.
    /// </summary>
    internal static class KeyDemangler
    {
        /// <summary>
        ///   Returns a demangled compressed licensing key
        /// </summary>
        /// <param name="mangledPieces"> The pieces of a mangled licensing key</param>
        /// <returns> An array of bytes that represents all of the chanells of a compressed Licensing key</returns>
        internal static byte[] DemangleKey(List<object> mangledPieces)
        {
            byte[] retVal = new byte[4];
            try
            {
                // Unpack the metadata from mangledPieces
                // 0th element is whether channels or bytes
                int[] key_metaData = (int[])mangledPieces[0];
                // Metadata is { key length, expansion multiplier, seed }, as written by MangleKey.
                int keySize = key_metaData[0];
                int chipSize = key_metaData[1];
                retVal = new byte[keySize]; // result channels will need a byte array of size keySize

                int expandedSize = keySize * chipSize;

                // Create the demangler chipping sequence generator
                Random randomChippingSequence = new Random(key_metaData[2]);

                // Extract the useful pieces 
                int[] key_bf = (int[])mangledPieces[1];
                // Index 3 holds the forward byte piece and index 2 the reverse byte piece, because
                // MangleKey adds the reverse byte piece before the forward one.
                byte[] key_hf = (byte[])mangledPieces[3];

                int[] key_br = (int[])mangledPieces[4];
                byte[] key_hr = (byte[])mangledPieces[2];

                int[] forwardChipping;
                byte[] forwardByteChipping;
                int[] reverseChipping;
                byte[] reverseByteChipping;
                // The same seed replays the same Random sequence, so these arrays equal the
                // chipping masks MangleKey XORed in. This relies on System.Random giving the same
                // output for a seed on both sides.
                GenerateBasePieces(expandedSize, randomChippingSequence,
                    out forwardChipping, out forwardByteChipping, out reverseChipping, out reverseByteChipping);

                int switcher = 0;
                int fPull = 0;
                // The reverse pieces are read from the end backwards, one chip stride per key
                // byte, matching rpv in MangleKey.
                int rPull = expandedSize - 1;

                for (int i = 0; i < keySize; i++)
                {
                    // Key bytes rotate through the four pieces: byte 0 forward int, 1 forward
                    // byte, 2 reverse int, 3 reverse byte, then back to the forward int.
                    switch (switcher)
                    {
                        case 0:
                            retVal[i] = PullByteFromInt(key_bf[fPull], i, forwardChipping[fPull]);
                            break;
                        case 1:
                            retVal[i] = PullByteFromByte(key_hf[fPull], forwardByteChipping[fPull]);
                            break;
                        case 2:
                            retVal[i] = PullByteFromInt(key_br[rPull], i, reverseChipping[rPull]);
                            break;
                        case 3:
                            retVal[i] = PullByteFromByte(key_hr[rPull], reverseByteChipping[rPull]);
                            break;
                    }
                    fPull += chipSize;
                    rPull -= chipSize;
                    switcher++;
                    if (switcher > 3)
                        switcher = 0;
                }
            }
            catch
            {
                // Something went wrong, likely there was a bad entry in the license.
                // We routinely see this case, when the customer enters a key meant for a
                // different product.  The first entry would be un-mangled, but the 
                // second will result in an error state.
                // Return an invalid key, but not cause any error dialogs.
            }
            // On any failure this is either the 4-byte zero array or a partly filled key, never an
            // exception, so the caller always gets some key.
            return retVal;
        }

        /// <summary>
        /// The call order is part of the format: interleaved int draws first, then both byte fills.
        /// Any reordering changes every mask and breaks keys that are already stored.
        /// </summary>
        internal static void GenerateBasePieces(int expandedSize, Random randomSeq,
            out int[] intForwardPiece, out byte[] byteForwardPiece, out int[] intReversePiece, out byte[] byteReversePiece)
        {
            intForwardPiece = new int[expandedSize] ;
            byteForwardPiece = new byte[expandedSize];
            intReversePiece = new int[expandedSize];
            byteReversePiece = new byte[expandedSize];

            for (int i = 0; i < expandedSize; i++)
            {
                intForwardPiece[i] = randomSeq.Next();
                intReversePiece[i] = randomSeq.Next();
            }
            randomSeq.NextBytes(byteForwardPiece);
            randomSeq.NextBytes(byteReversePiece);
        }

        private static byte PullByteFromByte(byte value, byte mask)
        {
            return (byte)(value ^ mask);
        }


        private static byte PullByteFromInt(int value, int i, int mask)
        {
            // The byte sits at bit i % 24, so it always fits inside the 31 non-sign bits. For
            // example, i = 25 gives a shift of 1, and the cast to byte drops the higher bits.
            int shift = i % 24;
            int tmpInt = value ^ mask;
            int tmpVal = tmpInt >> shift;
            return (byte)(tmpVal);
        }
    }
}

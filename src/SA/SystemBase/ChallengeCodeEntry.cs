/*
 * Tracks a random challenge code for one named process configuration and when it was issued; the
 * code counts as expired 15 minutes later. A static table also holds per-key pieces (keyHI, keyBF
 * and their mask), which AuthenticationService.AddValidator fetches to rebuild a validator key.
 * Each piece is stored XORed with its own mask and unmasked by the caller. ParseCode turns entered
 * text back into a code number for comparison.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Agilent.SA.LicenseHandler;

namespace Agilent.Sa.SystemBase
{
    internal sealed class ChallengeCodeEntry
    {
        /// <summary>
        /// In minutes; IsExpired, its setter and ExpirationTime all use it.
        /// </summary>
        private const double ExpirationPeriod = 15.0;
        private string _name;
        private uint _code;
        private DateTime _lastGenerateTime;
        /// <summary>
        /// Cryptographic generator shared by all entries.
        /// </summary>
        private static readonly RandomNumberGenerator s_codeGenerator = RandomNumberGenerator.Create();


        private static Dictionary<string, MangledKeyPieces> m_keys = new Dictionary<string, MangledKeyPieces>();

        internal class MangledKeyPieces
        {
            internal string Name { get; private set; }
            internal int KeyMask { get; private set; }
            internal int[] KeyHI { get; private set; }
            internal byte[] KeyBF { get; private set; }

            /// <summary>
            /// Stores key_hi and key_bf XORed with keyMask and keeps the mask, so XORing the
            /// getters' results with GetKeyMask restores the originals.
            /// </summary>
            public MangledKeyPieces(string name, int keyMask, int[] key_hi, byte[] key_bf)
            {
                Name = name;
                KeyBF = KeyMangler.MangleBytes(key_bf, keyMask);
                KeyHI = KeyMangler.MangleIntegers(key_hi, keyMask);
                KeyMask = keyMask;
            }
        };

        /// <summary>
        /// The first registration for a name wins; later calls are ignored.
        /// </summary>
        internal static void AddKey(string name, int keyMask, int[] key_hi, byte[] key_bf)
        {
            if (!m_keys.ContainsKey(name))
            {
                m_keys.Add(name, new MangledKeyPieces(name, keyMask, key_hi, key_bf));
            }
        }

        /// <summary>
        /// An unknown name gives 0 here and null from GetKeyHI and GetKeyBF.
        /// </summary>
        internal static int GetKeyMask(string name)
        {
            if(!m_keys.ContainsKey(name))
            {
                return 0;
            }
            return m_keys[name].KeyMask; 
        }
        internal static int[] GetKeyHI(string name)
        {
            if (!m_keys.ContainsKey(name))
            {
                return null;
            }
            return m_keys[name].KeyHI;
        }
        internal static byte[] GetKeyBF(string name)
        {
            if (!m_keys.ContainsKey(name))
            {
                return null;
            }
            return m_keys[name].KeyBF;
        }
        internal static bool KeyExists(string name)
        {
            return m_keys.ContainsKey(name);
        }
        internal static string[] KeyNames
        {
            get { return m_keys.Keys.ToArray(); }
        }

        public ChallengeCodeEntry(string name)
        {
            _name = name;
            this.GenerateChallengeCode();
        }

        public uint GenerateChallengeCode()
        {
            _lastGenerateTime = DateTime.Now;
            byte[] buffer = new byte[4];
            s_codeGenerator.GetBytes(buffer);
            // Modulo int.MaxValue-1 and then +1 gives a code in 1..2147483646, never 0 and at most
            // ten digits. For example, a raw value of 2147483646 maps to 1.
            _code = (BitConverter.ToUInt32(buffer, 0) % (uint)(int.MaxValue - 1)) + 1;
            return _code;
        }

        public uint ChallengeCode
        {
            get { return _code; }
        }

        public bool IsExpired
        {
            get { return (DateTime.Now - _lastGenerateTime).TotalMinutes > ChallengeCodeEntry.ExpirationPeriod; }
            // Setting true backdates the issue time by 16 minutes (the rounded period plus one),
            // so the entry reads expired at once. Setting false, or true on an already expired
            // entry, changes nothing.
            internal set 
            {
                if(value && !IsExpired)
                {
                    _lastGenerateTime = DateTime.Now.Subtract(new TimeSpan(0, (int)Math.Round(ChallengeCodeEntry.ExpirationPeriod) + 1, 0));
                }
            }
        }

        internal string Name
        {
            get { return _name; }
        }

        internal DateTime ExpirationTime
        {
            get { return _lastGenerateTime.AddMinutes(ChallengeCodeEntry.ExpirationPeriod); }
        }

        /// <summary>
        /// Returns 0 and writes a trace line for blank, non-numeric or out-of-range text.
        /// </summary>
        public static uint ParseCode(string codeText)
        {
            if (string.IsNullOrWhiteSpace(codeText))
            {
                Trace.WriteLine("ParseCode() Cannot parse a null/empty string", "ChallengeCodeEntry");
                return 0;
            }
            uint result = 0;
            if (!UInt32.TryParse(codeText, out result))
            {
                Trace.WriteLine(string.Format("ParseCode() Failed to parse '{0}' as a uing", codeText), "ChallengeCodeEntry");
                return 0;
            }
            return result;

        }

        public override string ToString()
        {
            return String.Format("{0}: {1}{2}", _name, _code, IsExpired ? " Expired" : "");
        }

    }

}

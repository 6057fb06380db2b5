/*
 * Issues and checks challenge-response codes for named process configurations, using HMAC-SHA1
 * validators whose keys are rebuilt from licensing key pieces. The pieces come from three places:
 * AddKey here (keyIF, keyBR), ChallengeCodeEntry.AddKey (keyHI, keyBF with their own mask) and
 * AddValidator (keyIR). AddValidator feeds all of them through KeyDemangler.DemangleKey and turns
 * the result into an HMAC key. Pieces held in memory stay XORed with a per-process random mask and
 * are unmasked only when handed on. An authorization code is the HMAC of machine name, config name
 * and current challenge, cut to 32 bits; ValidateAuthorizationCode recomputes it and compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using Agilent.SA.LicenseHandler;

namespace Agilent.Sa.SystemBase
{
    //Stongname required to prevent other unauthorised assemblies to access this service
    [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey)]
    internal sealed class AuthenticationService
    {
        internal const string DemandedPublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8";
        /// <summary>
        /// SHA-1 digest length in bytes; GenerateAuthCode reads the last four of these.
        /// </summary>
        private const int HashCodeSize = 20;
        private static AuthenticationService _instance;
        private Dictionary<string, HMACSHA1> _validatorTable = new Dictionary<string, HMACSHA1>();
        private object _stateLock = new object();
        private SortedDictionary<string, ChallengeCodeEntry> _processChallengeCodes = new SortedDictionary<string, ChallengeCodeEntry>();
        /// <summary>
        /// Drawn once per process. XOR with the same mask is its own inverse, so each
        /// MangleIntegers/MangleBytes call with it either hides or restores a value.
        /// </summary>
        private static int _keyMask = KeyMangler.GenericRandomSequence.Next();

        // Callers must have this strongname signature.
        // Singleton pattern

        #region Singleton pattern

        private AuthenticationService()
            : base()
        {
        }


        public static AuthenticationService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AuthenticationService();
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Static, so key pieces are shared across the process while validators belong to the
        /// instance; the first registration of a name wins.
        /// </summary>
        private static Dictionary<string, KeyEntry> _keys = new Dictionary<string, KeyEntry>();

        private class KeyEntry
        {
            private string Name;
            internal int[] KeyIF;
            internal byte[] KeyBR;
            /// <summary>
            /// Holds the demangled key, still masked with _keyMask, only between DeMangleKeyPieces
            /// and InstantiateSHA1, which sets it back to null.
            /// </summary>
            internal byte[] Key;

            public KeyEntry(string name, int[] keyIF, byte[] keyBR)
            {
                this.Name = name;
                this.KeyIF = KeyMangler.MangleIntegers(keyIF, _keyMask);
                this.KeyBR = KeyMangler.MangleBytes(keyBR, _keyMask);
            }

            public override string ToString()
            {
                return Name;
            }
        };

        internal static void AddKey(string name, Int32[] keyIF, byte[] keyBR)
        {
            if (!_keys.ContainsKey(name))
            {
                _keys.Add(name, new KeyEntry(name, keyIF, keyBR));
            }
            

        }
        internal static bool HasKeyEntry(string name)
        {
            return _keys.ContainsKey(name);
        }
        internal static string[] KeyNames
        {
            get { return _keys.Keys.ToArray(); }
        }

        internal bool HasValidator(string name)
        {
            return _validatorTable.ContainsKey(name);
        }
        /// <summary>
        /// Precondition: both AddKey calls for this name must already have run, since
        /// InstantiateSHA1 reads _keys[name]. Returns quietly if the validator exists or
        /// ChallengeCodeEntry has no pieces. keyIR is masked here and unmasked again in
        /// DeMangleKeyPieces.
        /// </summary>
        internal void AddValidator(string name, Int32[] keyIR)
        {
            Int32[] theRealKeyIR = KeyMangler.MangleIntegers(keyIR, _keyMask);
            if (this._validatorTable.ContainsKey(name))
            {
                return;
            }
            if (!ChallengeCodeEntry.KeyExists(name))
            {
                return;
            }
            DeMangleKeyPieces(name, ChallengeCodeEntry.GetKeyHI(name),
                      ChallengeCodeEntry.GetKeyBF(name), ChallengeCodeEntry.GetKeyMask(name),
                      theRealKeyIR);
            InstantiateSHA1(name);
        }

        internal string[] ValidatorNames
        {
            get { return this._validatorTable.Keys.ToArray(); }
        }

        private void InstantiateSHA1(string name)
        {
            // Removes the _keyMask from the demangled bytes so the HMAC gets the raw key.
            this._validatorTable.Add(name, new HMACSHA1(KeyMangler.MangleBytes(_keys[name].Key, _keyMask)));
            _keys[name].Key = null;
                             }
     

        
        /// <summary>
        /// Each piece is XORed with the mask it was stored under, so DemangleKey sees the original
        /// values; KeyHI and KeyBF use the per-key mask from ChallengeCodeEntry, the rest use
        /// _keyMask.
        /// </summary>
        private void DeMangleKeyPieces(string name, int[] keyHI, byte[] keyBF, int keyMask, int[] keyIR)
        {
            if (!_keys.ContainsKey(name))
            {
                return;
            }

            // Slot order must match DemangleKey: metadata, forward ints, reverse bytes, forward
            // bytes, reverse ints.
            List<object> keyPieces = new List<object>();
            keyPieces.Add(KeyMangler.MangleIntegers(keyHI, keyMask));
            keyPieces.Add(KeyMangler.MangleIntegers(_keys[name].KeyIF, _keyMask));
            keyPieces.Add(KeyMangler.MangleBytes(_keys[name].KeyBR, _keyMask));
            keyPieces.Add(KeyMangler.MangleBytes(keyBF, keyMask));
            keyPieces.Add(KeyMangler.MangleIntegers(keyIR, _keyMask));

            // DemangleKey swallows errors and returns whatever bytes it filled, so bad pieces
            // still give a key, one whose codes won't match. The result is re-masked until
            // InstantiateSHA1 uses it.
            _keys[name].Key = KeyMangler.MangleBytes(KeyDemangler.DemangleKey(keyPieces), _keyMask);

        }

        [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey)]
        public uint GenerateChallengeCode(string procConfigName)
        {
            uint result = 0;
            ChallengeCodeEntry entry;
            lock (_stateLock)
            {
                // Reusing the entry for a known name means each call replaces its challenge and
                // restarts its 15-minute window.
                if (_processChallengeCodes.ContainsKey(procConfigName))
                {
                    entry = _processChallengeCodes[procConfigName];
                }
                else
                {
                    entry = new ChallengeCodeEntry(procConfigName);
                    _processChallengeCodes.Add(procConfigName, entry);
                }
                result = entry.GenerateChallengeCode();
            }
            return result;
        }


        [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey)]
        public bool ValidateAuthorizationCode(string procConfigName, uint authCode, string validatorName)
        {
            if (!_processChallengeCodes.ContainsKey(procConfigName))
            {
                return false;
            }

            ChallengeCodeEntry entry;
            entry = _processChallengeCodes[procConfigName];
            if(entry.IsExpired)
            {
                return false;
            }
            // Matches only a code computed on this machine from the current challenge; a
            // regenerated challenge makes older codes fail.
            return (authCode == GenerateAuthCode(procConfigName, entry.ChallengeCode, validatorName));
        }

        [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey)]
        internal bool ValidateAuthorizationCode(string procConfigName, string authCode, string validatorName)
        {
            if (!_processChallengeCodes.ContainsKey(procConfigName))
            {
                return false;
            }

            ChallengeCodeEntry entry;
            entry = _processChallengeCodes[procConfigName];
            if (entry.IsExpired)
            {
                return false;
            }
            // ParseCode yields 0 for blank or non-numeric text.
            uint originalCode = ChallengeCodeEntry.ParseCode(authCode);
            return (originalCode == GenerateAuthCode(procConfigName, entry.ChallengeCode, validatorName));
        }

        [StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey)]
        public uint GenerateAuthCode(string procConfigName, uint challenge, string validatorName)
        {
            // An unknown validator name gives 0.
            if (!_validatorTable.ContainsKey(validatorName))
            {
                return 0;
            }
            string machineName = System.Environment.MachineName;
            // The challenge is padded to ten digits, e.g. 42 becomes "0000000042"; the string is
            // hashed as UTF-16.
            string data = String.Format("{0},{1},{2:0000000000}", machineName, procConfigName, challenge);
            byte[] fullcode = _validatorTable[validatorName].ComputeHash(Encoding.Unicode.GetBytes(data));
            uint result = 0;
            for (int i = 16; i < HashCodeSize; i++)//Take the lowest 4 bytes
            {
                // Packs bytes 16..19 big-endian: i=16 shifts by 24 and i=19 by 0, so bytes 12 34
                // 56 78 give 0x12345678.
                result |= ((uint)fullcode[i]) << ((19-i) * 8);
            }
            return result;
        }

        internal ChallengeCodeEntry[] ChallengeCodeStatus
        {
            get { return _processChallengeCodes.Values.ToArray(); }
        }
        internal bool HasChallengeCode(string procConfigName)
        {
            return (_processChallengeCodes.ContainsKey(procConfigName));
        }
    }
}

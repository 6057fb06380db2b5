/*
 * Builds a lazily created singleton that registers two named key sets, "GeneralUse" and
 * "RewriteUse", with ChallengeCodeEntry and AuthenticationService, then forwards
 * authorization-code checks to AuthenticationService. The private constructor fetches the
 * five-piece key sets for indices 4 and 5 and hands pieces 0 and 3 to ChallengeCodeEntry. The
 * Instance getter hands pieces 1 and 2 to AuthenticationService.AddKey on first access and adds
 * piece 4 as a validator on every access. Callers reach ValidateAuthorizationCode through
 * Instance, so both registries hold the keys before any code is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.LicenseHandler;
using Agilent.Sa.SystemBase;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    /// <summary>
    /// Singleton used to validate challenge codes before an operation is performed
    /// </summary>
    public sealed class SecureEncryption
    {
        /// <summary>
        /// Key constants for the respective key used in validation
        /// </summary>
        private const int mc_GeneralKeyIndex = 4;
        /// <summary>
        /// Selects the key set for "RewriteUse"; both indices must be 1 to 5 or
        /// GetExistingKeyPieces returns an empty list.
        /// </summary>
        private const int mc_RewriteKeyIndex = 5;
        private static object m_SyncRoot = new Object();
        private static volatile SecureEncryption m_Instance = null;
        /// <summary>
        /// Guards the AuthenticationService.AddKey calls in Instance so they run only until this is
        /// set true.
        /// </summary>
        private static bool m_HardwareBuilt = false;

        /// <summary>
        /// Holds the five pieces for index 4 in the order HI, IF, BR, BF, IR, which the ElementAt
        /// indices rely on.
        /// </summary>
        private static List<object> m_GeneralUseKeyPieces;
        private static List<object> m_RewriteUseKeyPieces;
        public static bool Simulated { get; set; }
        public static string SimulationFilename { get; set; }


        private SecureEncryption()
        {
            // Key reconstruction - GeneralUse

            m_HardwareBuilt = false;
            // An empty list here would make ElementAt(0) throw ArgumentOutOfRangeException, so the
            // index must be one of the handled cases.
            m_GeneralUseKeyPieces = GetExistingKeyPieces(mc_GeneralKeyIndex);
            // Registers pieces 0 and 3 together with the next value of
            // KeyMangler.GenericRandomSequence under the same name that AuthenticationService
            // uses.
            ChallengeCodeEntry.AddKey("GeneralUse", KeyMangler.GenericRandomSequence.Next(),  m_GeneralUseKeyPieces.ElementAt(0) as int[],
                m_GeneralUseKeyPieces.ElementAt(3) as byte[]);

            m_RewriteUseKeyPieces = GetExistingKeyPieces(mc_RewriteKeyIndex);
            ChallengeCodeEntry.AddKey("RewriteUse", KeyMangler.GenericRandomSequence.Next(), m_RewriteUseKeyPieces.ElementAt(0) as int[],
                m_RewriteUseKeyPieces.ElementAt(3) as byte[]);
        }

        /// <summary>
        /// Builds the singleton instance for authentication
        /// </summary>
        /// <remarks>
        /// Since this class is lock-free, but uses a second singleleton, there is a need to prevent
        /// race condition access when using double-checked singleton pattern. This is done by declaring
        /// the critical variable to be volatile (@private volatile SecureEncryption m_Instance;)
        /// </remarks>
        public static SecureEncryption Instance
        {
            // Returns the one instance after making sure both key sets and their validators are
            // registered with AuthenticationService.
            get
            {
                // The first check skips the lock once the instance exists, and the volatile field
                // makes the finished object visible to other threads.
                if (m_Instance == null)
                {
                    lock (m_SyncRoot)
                    {
                        // Rechecks inside the lock so two threads that both saw null create only
                        // one instance.
                        if (m_Instance == null)
                        {
                            m_Instance = new SecureEncryption();
                        }
                    }
                }
                // The constructor has already filled both piece lists, so pieces 1 and 2 are
                // available here.
                if (!m_HardwareBuilt)
                {
                    AuthenticationService.AddKey("GeneralUse", m_GeneralUseKeyPieces.ElementAt(1) as int[], m_GeneralUseKeyPieces.ElementAt(2) as byte[]);                   

                    AuthenticationService.AddKey("RewriteUse", m_RewriteUseKeyPieces.ElementAt(1) as int[], m_RewriteUseKeyPieces.ElementAt(2) as byte[]);


                    m_HardwareBuilt = true;
                }

                // Runs on every Instance access, not only the first, passing piece 4 of each set.
                AuthenticationService.Instance.AddValidator("GeneralUse", m_GeneralUseKeyPieces.ElementAt(4) as int[]);
                AuthenticationService.Instance.AddValidator("RewriteUse", m_RewriteUseKeyPieces.ElementAt(4) as int[]);

                return m_Instance;
            }
        }

        /// <summary>
        /// The validatorName should be "GeneralUse" or "RewriteUse", the names registered in
        /// Instance.
        /// </summary>
        public bool ValidateAuthorizationCode(string procConfigName, uint authCode, string validatorName)
        {
            return AuthenticationService.Instance.ValidateAuthorizationCode(procConfigName, authCode, validatorName);
        }

        /// <summary>
        /// Maps an index from 1 to 5 to its five MangledKeyConstants pieces; any other value yields
        /// an empty list.
        /// </summary>
        private static List<object> GetExistingKeyPieces(int value)
        {
            var keySet = new List<object>();
            switch (value)
            {
                case (1):
                    keySet.Add(MangledKeyConstants.Key1_HI);
                    keySet.Add(MangledKeyConstants.Key1_IF);
                    keySet.Add(MangledKeyConstants.Key1_BR);
                    keySet.Add(MangledKeyConstants.Key1_BF);
                    keySet.Add(MangledKeyConstants.Key1_IR);
                    break;
                case (2):
                    keySet.Add(MangledKeyConstants.Key2_HI);
                    keySet.Add(MangledKeyConstants.Key2_IF);
                    keySet.Add(MangledKeyConstants.Key2_BR);
                    keySet.Add(MangledKeyConstants.Key2_BF);
                    keySet.Add(MangledKeyConstants.Key2_IR);
                    break;
                case (3):
                    keySet.Add(MangledKeyConstants.Key3_HI);
                    keySet.Add(MangledKeyConstants.Key3_IF);
                    keySet.Add(MangledKeyConstants.Key3_BR);
                    keySet.Add(MangledKeyConstants.Key3_BF);
                    keySet.Add(MangledKeyConstants.Key3_IR);
                    break;
                case (4):
                    keySet.Add(MangledKeyConstants.Key4_HI);
                    keySet.Add(MangledKeyConstants.Key4_IF);
                    keySet.Add(MangledKeyConstants.Key4_BR);
                    keySet.Add(MangledKeyConstants.Key4_BF);
                    keySet.Add(MangledKeyConstants.Key4_IR);
                    break;
                case (5):
                    keySet.Add(MangledKeyConstants.Key5_HI);
                    keySet.Add(MangledKeyConstants.Key5_IF);
                    keySet.Add(MangledKeyConstants.Key5_BR);
                    keySet.Add(MangledKeyConstants.Key5_BF);
                    keySet.Add(MangledKeyConstants.Key5_IR);
                    break;
            }
            return keySet;
        }
    }
}

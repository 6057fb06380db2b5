/*
 * Checks the rules the module jobs rest on, mostly without the chassis: per-model option tables,
 * the staged, flash-bound module header, key mangling, checksummed encryption, and challenge-code
 * parsing and expiry. The header test keeps the bytes handed to the write delegate, so it needs no
 * flash at all.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Agilent.ModularInstruments.TRxModule.ModuleUtility;
using Agilent.ModularInstruments.TRxModule.ModuleUtility.ModuleFlashAccess;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;
using Agilent.SA.LicenseHandler;
using Agilent.Sa.SystemBase;
using Xunit;

namespace TRxModule.Tests
{
    /// <summary>
    /// The rules the jobs rest on: option definitions, the module header, key mangling, encryption and
    /// the challenge codes.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void OptionDefinitionsFollowTheModel()
        {
            // The table follows the model number in the name, e.g. M9430A Source gets the M943x
            // table.
            Assert.IsType<M9420AOptionDefs>(OptionFactory.CreateOptionDefinesByModuleName("M9420A Receiver"));
            Assert.IsType<M9421AOptionDefs>(OptionFactory.CreateOptionDefinesByModuleName("M9421A Source"));
            IOptionDefines m943x = OptionFactory.CreateOptionDefinesByModuleName("M9430A Source");
            Assert.IsType<M943xOptionDefs>(m943x);

            Assert.Equal("504,5WC,506,B40,B85,B1X,5FM,BU5,516,526", m943x.SupportedOptions);
            Assert.Equal(0x08, m943x.BaseHardwareOptions);
            Assert.Equal(0x04, m943x.OptionMask("526"));
            // Name lookup ignores case: bu5 finds the same 0x20 mask.
            Assert.Equal(0x20, m943x.OptionMask("bu5"));
            Assert.Equal("B1X", m943x.OptionName(0x20));
            // 0x28 has two bits set (0x20 and the base 0x08), so it names no single option and
            // throws.
            Assert.Throws<COMException>(() => m943x.OptionName(0x28));
            Assert.Throws<COMException>(() => m943x.OptionMask("XYZ"));
        }

        [Fact]
        public void ModuleHeaderStagesChangesAndIsBoundToItsFlash()
        {
            byte[] written = null;
            // The ID is made of the words the simulated flash gives module index 0 at ID addresses
            // 0x102 to 0x108; any value serves here, as it is only hashed into the key.
            ModuleHeaderAuthorizedAccess header = new ModuleHeaderAuthorizedAccess(0x1102110411061108, bytes => written = bytes, "M9420A Source");
            header.ParseHeaderBytes(new byte[0]);
            Assert.Equal("MY00000000", header.SerialNumber);

            // Only the pending values change, so OptionSummary and AssetNumber still show the
            // blank header until AuthorizedWrite.
            header.AddOptionList("B1X,FP3");
            header.PendingAssetNumber = "CN1";
            Assert.Equal("B40", header.OptionSummary);
            Assert.Equal("", header.AssetNumber);
            // OptionMask throws before the OR, so the failed name leaves the staged options as
            // they were.
            Assert.Throws<COMException>(() => header.AddOption("XYZ"));

            header.AuthorizedWrite();
            Assert.Equal(new[] { "B40", "B1X", "FP3" }, header.OptionList);
            // Passing the stored summary back removes every stored option, the base one included,
            // leaving a mask of 0.
            header.RemoveOptionList(header.OptionSummary);
            header.AuthorizedWrite();
            Assert.Equal("", header.OptionSummary);

            ModuleHeaderAuthorizedAccess reread = new ModuleHeaderAuthorizedAccess(0x1102110411061108, bytes => { }, "M9420A Source");
            // Another object with the same flash ID derives the same key, so it reads back the
            // asset number and the empty options.
            reread.ParseHeaderBytes(written);
            Assert.Equal("CN1", reread.AssetNumber);
            Assert.Equal("", reread.OptionSummary);

            ModuleHeaderAuthorizedAccess otherFlash = new ModuleHeaderAuthorizedAccess(0x2102210421062108, bytes => { }, "M9420A Source");
            // VerifyChecksum takes no key, so the checksum still passes; the failure comes from
            // decrypting or parsing under the other flash's key, hence ThrowsAny.
            Assert.ThrowsAny<Exception>(() => otherFlash.ParseHeaderBytes(written));
            written[0] ^= 1;
            // The flipped bit is caught by the checksum before any decryption.
            Assert.Equal("Module header checksum error", Assert.Throws<Exception>(() => reread.ParseHeaderBytes(written)).Message);
        }

        [Fact]
        public void KeyManglingRoundTrips()
        {
            byte[] key = RandomNumberGenerator.GetBytes(16);
            List<object> pieces = KeyMangler.MangleKey(key);
            Assert.Equal(key, KeyDemangler.DemangleKey(pieces));

            // With a piece dropped, the result is still 16 bytes, and an empty list gives 4 bytes,
            // so DemangleKey returns bytes rather than throwing on a damaged list.
            pieces.RemoveAt(4);
            Assert.Equal(16, KeyDemangler.DemangleKey(pieces).Length);
            Assert.Equal(new byte[4], KeyDemangler.DemangleKey(new List<object>()));
        }

        [Fact]
        public void EncryptionRoundTripsAndChecksumsCatchChanges()
        {
            byte[] key = Encryption.GenerateKey();
            byte[] sealedText = Encryption.EmbedChecksum(Encryption.EncryptString("MY1234,CN1,12", key));
            Assert.True(Encryption.VerifyChecksum(sealedText));
            // The sealed form is the cipher text followed by ChecksumSize checksum bytes, which
            // are cut off before decrypting, as ParseHeaderBytes does.
            byte[] cipher = new byte[sealedText.Length - Encryption.ChecksumSize];
            Array.Copy(sealedText, cipher, cipher.Length);
            Assert.Equal("MY1234,CN1,12", Encryption.DecryptString(cipher, key));
            byte[] plain = Encoding.ASCII.GetBytes("MY1234,CN1,12");
            Assert.Equal(plain, Encryption.Decrypt(Encryption.Encrypt(plain, key), key));

            // Flipping the top bit of the last byte, inside the checksum, fails verification.
            sealedText[sealedText.Length - 1] ^= 0x80;
            Assert.False(Encryption.VerifyChecksum(sealedText));
            Assert.Throws<ArgumentNullException>(() => Encryption.EncryptString("", key));
        }

        [Fact]
        public void ChallengeCodesParseAndExpire()
        {
            // ParseCode turns blank, non-digit and out-of-range text into 0 instead of throwing;
            // 4294967295 is the largest uint and 4294967296 one past it.
            Assert.Equal(4294967295u, ChallengeCodeEntry.ParseCode("4294967295"));
            Assert.Equal(0u, ChallengeCodeEntry.ParseCode(" "));
            Assert.Equal(0u, ChallengeCodeEntry.ParseCode("12ab"));
            Assert.Equal(0u, ChallengeCodeEntry.ParseCode("4294967296"));

            ChallengeCodeEntry entry = new ChallengeCodeEntry("expiry");
            entry.IsExpired = true;
            Assert.True(entry.IsExpired);
            // Generating a challenge code clears the expired flag, and the code is not 0.
            Assert.NotEqual(0u, entry.GenerateChallengeCode());
            Assert.False(entry.IsExpired);
        }
    }
}

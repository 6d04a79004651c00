/*
 * Checks the key builders against fixed expected strings for one processor UID, and checks the
 * hashed password file built from an eight-entry password list. The list must hold the skeleton
 * key at index 2 and nowhere else. Malformed lists must make BuildPwdFile throw
 * ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile;
using Xunit;

namespace GenesisFile.Tests
{
    public class MeterPwdFileTests
    {
        private const ulong ProcessorUid = 0x0123456789ABCDEF;

        /// <summary>
        /// Gives eight 12-byte UTF-8 passwords, "password0000" to "password0007", with index 2
        /// replaced by the skeleton key, which is also 12 characters.
        /// </summary>
        internal static List<byte[]> Passwords(string skeletonKey)
        {
            var passwords = Enumerable.Range(0, 8).Select(i => Encoding.UTF8.GetBytes($"password{i:D4}")).ToList();
            passwords[2] = Encoding.UTF8.GetBytes(skeletonKey);
            return passwords;
        }

        [Fact]
        public void KeysAreBuiltFromTheProcessorUid()
        {
            Assert.Equal("4444CCCC4444", MeterPwdFile.BuildSkeletonKey(ProcessorUid));
            Assert.Equal("CCCC88888888", MeterPwdFile.BuildLevel3Pwd(ProcessorUid));
        }

        [Fact]
        public void BuildPwdFileHashesEachPasswordInOrder()
        {
            var skeletonKey = MeterPwdFile.BuildSkeletonKey(ProcessorUid);
            var passwords = Passwords(skeletonKey);
            var pwdFile = new MeterPwdFile();

            Assert.True(pwdFile.BuildPwdFile(passwords, ProcessorUid, skeletonKey));

            // The file is each password's 20-byte SHA-1 digest joined in list order, 8 × 20 = 160
            // bytes.
            Assert.Equal(passwords.SelectMany(p => SHA1.HashData(p)), pwdFile.HashedPasswordFile);
            Assert.True(pwdFile.CheckHashedPwdFile(pwdFile.HashedPasswordFile, skeletonKey, "password0007"));
            Assert.False(pwdFile.CheckHashedPwdFile(pwdFile.HashedPasswordFile, skeletonKey, "password0006"));
            // Cut to 140 bytes, only seven digests remain, so even the last password is rejected.
            Assert.False(pwdFile.CheckHashedPwdFile(pwdFile.HashedPasswordFile.Take(140).ToArray(), skeletonKey, "password0007"));
        }

        [Fact]
        public void BuildPwdFileRefusesWrongPasswordSets()
        {
            var skeletonKey = MeterPwdFile.BuildSkeletonKey(ProcessorUid);
            var tooShort = Passwords(skeletonKey);
            // The four bad sets are: an 11-byte entry, only seven entries, no skeleton key at
            // index 2, and the skeleton key repeated at index 7.
            tooShort[4] = new byte[11];
            var tooFew = Passwords(skeletonKey).Take(7).ToList();
            var noSkeletonKey = Passwords(skeletonKey);
            noSkeletonKey[2] = Encoding.UTF8.GetBytes("password0002");
            var skeletonKeyOverwritten = Passwords(skeletonKey);
            skeletonKeyOverwritten[7] = Encoding.UTF8.GetBytes(skeletonKey);

            foreach (var passwords in new[] { tooShort, tooFew, noSkeletonKey, skeletonKeyOverwritten })
            {
                Assert.Throws<ApplicationException>(() => new MeterPwdFile().BuildPwdFile(passwords, ProcessorUid, skeletonKey));
            }
        }
    }
}

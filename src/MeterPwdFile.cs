/*
 * Builds, checks and stores the meter password file: eight passwords of 12 bytes each are hashed
 * with SHA-1 into a 160-byte block of eight 20-byte slots. Slot 3 must hold the skeleton key and
 * slot 8 a different password; the same rules are checked on an existing block. Writing goes
 * through MeterFile after unlocking "0\password", and verification reads the file back and
 * compares it with HashedPasswordFile. Skeleton key and level-3 password strings are derived from
 * a processor UID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisFile
{
    public class MeterPwdFile
    {
        public const string StrPasswordFileName = @"0\password";
        private const int PasswordLength = 12;
        private const int PasswordsCount = 8;
        /// <summary>
        /// Eight SHA-1 hashes of 20 bytes each, 8 × 20 = 160.
        /// </summary>
        private const int FilePasswordsHashesLength = 160;
        private readonly IGenesisMeter _genesisMeter;

        public byte[] HashedPasswordFile { get; private set;}

        private readonly MeterFile _meterFile;

        /// <summary>
        /// Leaves the meter and MeterFile null, so only the hashing and check methods are usable;
        /// write, verify, erase and unlock return false.
        /// </summary>
        public MeterPwdFile() { }
        public MeterPwdFile(IGenesisMeter genesisMeter)
        {
            this._genesisMeter = genesisMeter;
            this._meterFile = new MeterFile(this._genesisMeter);
        }

        private bool SetHashedPwdFile(byte[] hashedPwdFile)
        {
            if (FilePasswordsHashesLength != hashedPwdFile.Length) return false;
            HashedPasswordFile = hashedPwdFile;
            return true;
        }

        /// <summary>
        /// Throws instead of returning false when the rules fail: every password must be 12 bytes,
        /// there must be exactly eight, index 2 (level 3) must equal the UTF-8 skeleton key and
        /// index 7 (level 8) must not. On success HashedPasswordFile holds the hashes in password
        /// order.
        /// </summary>
        public bool BuildPwdFile(List<byte[]> passwords, ulong processorUid, string dbSkeletonKey)
        {
            if (passwords.Any(x => x.Length != PasswordLength))
            {
                throw new ApplicationException("Individual password length is out of range! " +
                    string.Format("Expected length for each password: {0}", PasswordLength));
            }
            if (passwords.Count != PasswordsCount)
            {
                throw new ApplicationException("Number of passwords is out of range! " +
                    string.Format("Expected: {0}, ", PasswordsCount) +
                    string.Format("Transmitted: {0}", passwords.Count));
            }
            if (!Encoding.UTF8.GetBytes(dbSkeletonKey).SequenceEqual(passwords[2]))
            {
                throw new ApplicationException("SkeletonKey is not set on password file level 3!");
            }
            if (Encoding.UTF8.GetBytes(dbSkeletonKey).SequenceEqual(passwords[7]))
            {
                throw new ApplicationException("SkeletonKey is overwritten with password level 8!");
            }

            var passwordHashes = new List<byte>();
            foreach (var password in passwords)
            {
                using (var sha = new SHA1Managed())
                {
                    passwordHashes.AddRange(sha.ComputeHash(password));
                }
            }
            if (passwordHashes.Count != FilePasswordsHashesLength)
            {
                throw new ApplicationException("Generated password file is out of range! " +
                    string.Format("Expected: {0}, ", FilePasswordsHashesLength) +
                    string.Format("Transmitted: {0}", passwordHashes.Count));
            }
            HashedPasswordFile = passwordHashes.ToArray();
            return true;
        }

        /// <summary>
        /// Returns true only if the block is 160 bytes, the two strings differ, slot 3 (bytes 40 to
        /// 59) equals SHA-1 of the skeleton key, slot 8 (bytes 140 to 159) equals SHA-1 of
        /// pwdLevel8, and the two slots differ somewhere.
        /// </summary>
        public bool CheckHashedPwdFile(byte[] pwdFile, string skeletonKey, string pwdLevel8)
        {
            bool differentSkeletonKeyPos = false;

            if (pwdFile.Length != FilePasswordsHashesLength)
            {
                return false;
            }
            if (skeletonKey.Equals(pwdLevel8))
            {
                return false;
            }

            for (int i = 0; i < 20; i++)
                if (pwdFile[2 * 20 + i] != pwdFile[7 * 20 + i])
                {
                    differentSkeletonKeyPos = true;
                    break;
                }

            using (var sha = new SHA1Managed())
            {
                var skeletonKeyHash = sha.ComputeHash(Encoding.UTF8.GetBytes(skeletonKey));
                var pwd8Hash = sha.ComputeHash(Encoding.UTF8.GetBytes(pwdLevel8));
                for (int i = 0; i < 20; i++)
                    if ((pwdFile[2 * 20 + i] != skeletonKeyHash[i])
                        || (pwdFile[7 * 20 + i] != pwd8Hash[i]))
                    {
                        return false;
                    }
            }

            return differentSkeletonKeyPos;
        }

        /// <summary>
        /// Produces 4 plus 8 hex digits, 12 characters, matching PasswordLength once UTF-8 encoded.
        /// For UID 0x0011223344556677 the first part is 0x2222 and the second 0x66662222, giving
        /// "222266662222".
        /// </summary>
        public static string BuildSkeletonKey(ulong processorUid)
        {
            return
                $"{(ushort)((processorUid >> 48) ^ (processorUid >> 32)):X4}"
                + $"{(uint)((processorUid >> 16) ^ processorUid):X8}";
        }

        /// <summary>
        /// Same 12-character layout with different shifts; UID 0x0011223344556677 gives 0x6666 and
        /// 0x44444444, so "666644444444".
        /// </summary>
        public static string BuildLevel3Pwd(ulong processorUid)
        {

            return 
                $"{(ushort)((processorUid >> 48) ^ processorUid):X4}"
                + $"{(uint)((processorUid >> 32) ^ processorUid):X8}";
        }

        /// <summary>
        /// Order matters: the unlock must come first because MeterFile refuses to write a name not
        /// unlocked, and verification then compares the file with the block just written.
        /// </summary>
        public bool WriteAndVerifyMeterPwdFile(byte[] hashedPwdFile = null)
        {
            if (UnlockEraseWriteMeterPwdFile())
            {
                if (WriteMeterPwdFile(hashedPwdFile))
                {
                    return VerifyMeterPwdFile();
                }
            }
            return false;
        }

        /// <summary>
        /// A supplied block replaces HashedPasswordFile only if it is 160 bytes; otherwise the
        /// stored block is written, always from offset 0 so the file is recreated.
        /// </summary>
        public bool WriteMeterPwdFile(byte[] hashedPwdFile = null)
        {
            if (hashedPwdFile != null)
            {
                if (!SetHashedPwdFile(hashedPwdFile)) return false;
            }
            if (HashedPasswordFile != null && _meterFile != null && _genesisMeter != null && _genesisMeter.IsLoggedOn
                && HashedPasswordFile.Length == FilePasswordsHashesLength)
            {
                return _meterFile.WriteMeterFile(StrPasswordFileName, HashedPasswordFile, 0);
            }
            else return false;
        }

        /// <summary>
        /// Without an argument the stored HashedPasswordFile is compared; a supplied 160-byte block
        /// replaces it first.
        /// </summary>
        public bool VerifyMeterPwdFile(byte[] hashedPwdFile = null)
        {
            if (hashedPwdFile != null)
            {
                if (!SetHashedPwdFile(hashedPwdFile)) return false;
            }
            if (HashedPasswordFile == null || _meterFile == null)
            {
                return false;
            }
            return _meterFile.VerifyMeterFile(StrPasswordFileName, HashedPasswordFile);
        }

        public bool EraseMeterPwdFile()
        {
            if (_meterFile != null && _genesisMeter != null && _genesisMeter.IsLoggedOn)
            {
                return _meterFile.EraseMeterFile(StrPasswordFileName);
            }
            else return false;
        }

        public bool UnlockEraseWriteMeterPwdFile()
        {
            if (_meterFile != null && _genesisMeter != null && _genesisMeter.IsLoggedOn)
            {
                return _meterFile.UnlockEraseWriteMeterFile(StrPasswordFileName);
            }
            else return false;
        }
    }
}

// Stand-in for SecureBlackbox's SBPGPKeys unit (not served here): OpenPGP keys and key rings,
// held as BouncyCastle key rings.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace SBPGPKeys
{
    /// <summary>
    /// What a reader reports for each signature it checks.
    /// </summary>
    public enum TSBPGPSignatureValidity
    {
        svValid,
        svCorrupted,
        svNoKey
    }

    /// <summary>
    /// One secret key with its public part and subkeys.
    /// </summary>
    public class TElPGPSecretKey
    {
        internal TElPGPSecretKey(PgpSecretKeyRing ring)
        {
            Ring = ring;
        }

        internal PgpSecretKeyRing Ring { get; private set; }
    }

    /// <summary>
    /// One signature found in a package.
    /// </summary>
    public class TElPGPSignature
    {
        internal TElPGPSignature(PgpSignature signature)
        {
            Signature = signature;
        }

        internal PgpSignature Signature { get; private set; }
    }

    /// <summary>
    /// Public and secret keys used to sign, verify, encrypt and decrypt.
    /// </summary>
    public class TElPGPKeyring
    {
        private readonly List<PgpPublicKeyRing> r_publicRings = new List<PgpPublicKeyRing>();
        private readonly List<TElPGPSecretKey> r_secretKeys = new List<TElPGPSecretKey>();

        /// <summary>
        /// Reads binary (or armoured) public and secret key rings, either stream may be null; clear
        /// drops the keys held before.
        /// </summary>
        public void Load(Stream publicKeys, Stream secretKeys, bool clear)
        {
            if (clear)
            {
                r_publicRings.Clear();
                r_secretKeys.Clear();
            }
            r_publicRings.AddRange(new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(publicKeys)).GetKeyRings());
            if (secretKeys == null)
            {
                return;
            }
            foreach (PgpSecretKeyRing ring in new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(secretKeys)).GetKeyRings())
            {
                r_secretKeys.Add(new TElPGPSecretKey(ring));
            }
        }

        public void AddSecretKey(TElPGPSecretKey secretKey)
        {
            r_secretKeys.Add(secretKey);
        }

        public int SecretCount
        {
            get { return r_secretKeys.Count; }
        }

        public TElPGPSecretKey get_SecretKeys(int index)
        {
            return r_secretKeys[index];
        }

        /// <summary>
        /// The public keys of both the public rings and the secret keys.
        /// </summary>
        internal IEnumerable<PgpPublicKey> PublicKeys
        {
            get
            {
                return r_publicRings.SelectMany(ring => ring.GetPublicKeys())
                    .Concat(r_secretKeys.SelectMany(key => key.Ring.GetPublicKeys()));
            }
        }

        internal PgpPublicKey FindPublicKey(long keyId)
        {
            return PublicKeys.FirstOrDefault(key => key.KeyId == keyId);
        }

        internal PgpSecretKey FindSecretKey(long keyId)
        {
            return r_secretKeys.Select(key => key.Ring.GetSecretKey(keyId)).FirstOrDefault(key => key != null);
        }

        /// <summary>
        /// The master key of the first secret key, which signs.
        /// </summary>
        internal PgpSecretKey SigningKey
        {
            get { return r_secretKeys[0].Ring.GetSecretKey(); }
        }

        /// <summary>
        /// An encryption subkey where there is one, else the first key that can encrypt.
        /// </summary>
        internal PgpPublicKey EncryptionKey
        {
            get { return PublicKeys.Where(key => key.IsEncryptionKey).OrderBy(key => key.IsMasterKey).First(); }
        }

        /// <summary>
        /// The private part of a secret key; the embedded keys carry no passphrase.
        /// </summary>
        internal static PgpPrivateKey ExtractPrivateKey(PgpSecretKey secretKey)
        {
            return secretKey.ExtractPrivateKey(new char[0]);
        }
    }
}

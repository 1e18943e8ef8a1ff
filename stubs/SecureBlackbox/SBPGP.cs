// Stand-in for SecureBlackbox's SBPGP unit (not served here): the OpenPGP writer and reader
// that PgpPackage calls, doing real OpenPGP through BouncyCastle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;
using SBPGPKeys;
using SBStringList;

namespace SBPGP
{
    /// <summary>
    /// Where a signer keeps the data it signs; one-pass signing here needs no buffer.
    /// </summary>
    public enum TSBPGPSignBufferingMethod
    {
        sbmTempFiles
    }

    public delegate void TSBPGPCreateOutputStreamEvent(object sender, string filename, DateTime timeStamp, ref Stream stream, ref bool freeOnExit);

    public delegate void TSBPGPSignaturesEvent(object sender, TElPGPSignature[] signatures, TSBPGPSignatureValidity[] validities);

    /// <summary>
    /// Writes OpenPGP messages: signed packages of several files, or encrypted data.
    /// </summary>
    public class TElPGPWriter : IDisposable
    {
        private const int BUFFER_SIZE = 1 << 16;

        public TElPGPKeyring EncryptingKeys { get; set; }

        public TElPGPKeyring SigningKeys { get; set; }

        public bool Compress { get; set; }

        /// <summary>
        /// OpenPGP's numbering: 1 ZIP, 2 ZLIB, 3 BZip2.
        /// </summary>
        public int CompressionAlgorithm { get; set; }

        public int CompressionLevel { get; set; }

        public TSBPGPSignBufferingMethod SignBufferingMethod { get; set; }

        /// <summary>
        /// Encrypts the source (count bytes of it, or all where count is 0) to the encryption key
        /// of EncryptingKeys.
        /// </summary>
        public void Encrypt(Stream source, Stream destination, int count)
        {
            var generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
            generator.AddMethod(EncryptingKeys.EncryptionKey);
            using (var encrypted = generator.Open(destination, new byte[BUFFER_SIZE]))
            {
                var body = OpenCompression(encrypted);
                var literalGenerator = new PgpLiteralDataGenerator();
                using (var literal = literalGenerator.Open(body, PgpLiteralData.Binary, string.Empty, DateTime.UtcNow, new byte[BUFFER_SIZE]))
                {
                    TElPGPReader.Limit(source, count).CopyTo(literal);
                }
                if (body != encrypted)
                {
                    body.Close();
                }
            }
        }

        /// <summary>
        /// Writes one package into target: each named file, read from the stream at the same
        /// position of streams, as its own literal data packet under the file's name, signed with
        /// the first secret key of SigningKeys (one-pass signature, literal data, signature).
        /// </summary>
        public void SignFiles(TElStringList names, ArrayList streams, string packageName, Stream target)
        {
            var secretKey = SigningKeys.SigningKey;
            var privateKey = TElPGPKeyring.ExtractPrivateKey(secretKey);
            var body = OpenCompression(target);
            var buffer = new byte[BUFFER_SIZE];

            for (var index = 0; index < names.Items.Count; index++)
            {
                var signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
                signatureGenerator.InitSign(PgpSignature.BinaryDocument, privateKey);
                signatureGenerator.GenerateOnePassVersion(false).Encode(body);

                var source = (Stream)streams[index];
                var literalGenerator = new PgpLiteralDataGenerator();
                using (var literal = literalGenerator.Open(body, PgpLiteralData.Binary, Path.GetFileName(names.Items[index]), DateTime.UtcNow, new byte[BUFFER_SIZE]))
                {
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        literal.Write(buffer, 0, read);
                        signatureGenerator.Update(buffer, 0, read);
                    }
                }
                signatureGenerator.Generate().Encode(body);
            }

            if (body != target)
            {
                body.Close();
            }
        }

        /// <summary>
        /// A compressing stream over the output when Compress is set, else the output itself;
        /// closing it leaves the output open.
        /// </summary>
        private Stream OpenCompression(Stream output)
        {
            if (!Compress)
            {
                return output;
            }
            var generator = new PgpCompressedDataGenerator((CompressionAlgorithmTag)CompressionAlgorithm, CompressionLevel);
            return generator.Open(output, new byte[BUFFER_SIZE]);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Reads OpenPGP messages: decrypts, decompresses, writes out the literal data and checks the
    /// signatures. The whole message is read before anything is written, so a message that
    /// cannot be read throws and writes nothing.
    /// </summary>
    public class TElPGPReader : IDisposable
    {
        /// <summary>
        /// One literal data packet with the signatures that follow it.
        /// </summary>
        private class Literal
        {
            public string FileName;
            public DateTime TimeStamp;
            public byte[] Data;
            public readonly List<TElPGPSignature> Signatures = new List<TElPGPSignature>();
            public readonly List<TSBPGPSignatureValidity> Validities = new List<TSBPGPSignatureValidity>();
        }

        public TElPGPKeyring DecryptingKeys { get; set; }

        public TElPGPKeyring VerifyingKeys { get; set; }

        /// <summary>
        /// Where literal data goes when no OnCreateOutputStream handler gives a stream.
        /// </summary>
        public Stream OutputStream { get; set; }

        public event TSBPGPCreateOutputStreamEvent OnCreateOutputStream;

        public event TSBPGPSignaturesEvent OnSignatures;

        /// <summary>
        /// Reads the message in source (count bytes of it, or all where count is 0), then writes
        /// each literal and raises OnSignatures with a validity for each of its signatures.
        /// </summary>
        public void DecryptAndVerify(Stream source, int count)
        {
            var literals = new List<Literal>();
            ReadMessage(PgpUtilities.GetDecoderStream(Limit(source, count)), literals);

            foreach (var literal in literals)
            {
                WriteLiteral(literal);
                if (OnSignatures != null)
                {
                    OnSignatures(this, literal.Signatures.ToArray(), literal.Validities.ToArray());
                }
            }
        }

        internal static Stream Limit(Stream source, int count)
        {
            return count > 0 ? new MemoryStream(new BinaryReader(source).ReadBytes(count)) : source;
        }

        private void ReadMessage(Stream input, List<Literal> literals)
        {
            var factory = new PgpObjectFactory(input);
            PgpObject packet;
            while ((packet = factory.NextPgpObject()) != null)
            {
                if (packet is PgpEncryptedDataList)
                {
                    ReadEncrypted((PgpEncryptedDataList)packet, literals);
                }
                else if (packet is PgpCompressedData)
                {
                    ReadMessage(((PgpCompressedData)packet).GetDataStream(), literals);
                }
                else if (packet is PgpLiteralData)
                {
                    var literalData = (PgpLiteralData)packet;
                    var data = new MemoryStream();
                    literalData.GetInputStream().CopyTo(data);
                    literals.Add(new Literal { FileName = literalData.FileName, TimeStamp = literalData.ModificationTime, Data = data.ToArray() });
                }
                else if (packet is PgpSignatureList && literals.Count > 0)
                {
                    Verify((PgpSignatureList)packet, literals[literals.Count - 1]);
                }
            }
        }

        private void ReadEncrypted(PgpEncryptedDataList encryptedList, List<Literal> literals)
        {
            foreach (PgpEncryptedData encryptedData in encryptedList.GetEncryptedDataObjects())
            {
                var publicKeyData = encryptedData as PgpPublicKeyEncryptedData;
                var secretKey = publicKeyData == null || DecryptingKeys == null ? null : DecryptingKeys.FindSecretKey(publicKeyData.KeyId);
                if (secretKey == null)
                {
                    continue;
                }
                ReadMessage(publicKeyData.GetDataStream(TElPGPKeyring.ExtractPrivateKey(secretKey)), literals);
                if (publicKeyData.IsIntegrityProtected() && !publicKeyData.Verify())
                {
                    throw new PgpException("The encrypted data failed its integrity check.");
                }
                return;
            }
            throw new PgpException("No decrypting key fits the encrypted data.");
        }

        private void Verify(PgpSignatureList signatureList, Literal literal)
        {
            for (var index = 0; index < signatureList.Count; index++)
            {
                var signature = signatureList[index];
                var publicKey = VerifyingKeys == null ? null : VerifyingKeys.FindPublicKey(signature.KeyId);
                var validity = TSBPGPSignatureValidity.svNoKey;
                if (publicKey != null)
                {
                    signature.InitVerify(publicKey);
                    signature.Update(literal.Data);
                    validity = signature.Verify() ? TSBPGPSignatureValidity.svValid : TSBPGPSignatureValidity.svCorrupted;
                }
                literal.Signatures.Add(new TElPGPSignature(signature));
                literal.Validities.Add(validity);
            }
        }

        private void WriteLiteral(Literal literal)
        {
            Stream stream = null;
            var freeOnExit = false;
            if (OnCreateOutputStream != null)
            {
                OnCreateOutputStream(this, literal.FileName, literal.TimeStamp, ref stream, ref freeOnExit);
            }
            if (stream == null)
            {
                stream = OutputStream;
                freeOnExit = false;
            }
            if (stream == null)
            {
                return;
            }
            stream.Write(literal.Data, 0, literal.Data.Length);
            stream.Flush();
            if (freeOnExit)
            {
                stream.Dispose();
            }
        }

        public void Dispose()
        {
        }
    }
}

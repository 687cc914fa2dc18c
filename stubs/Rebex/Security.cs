// Stand-in for Rebex's SSH keys and cryptography (namespaces Rebex.Net, Rebex.Security.*): plain types.
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;

namespace Rebex.Security.Certificates
{
    /// <summary>
    /// Imitates Rebex's SSH algorithm flags, connection parameters, fingerprints and private keys
    /// with plain types; a saved key is the tagged text that the byte-array constructor parses
    /// back.
    /// </summary>
    public enum SignatureHashAlgorithm
    {
        MD5,
        SHA1,
        Sha256,
        Sha384,
        Sha512
    }
}

namespace Rebex.Security.Cryptography
{
    public abstract class AsymmetricKeyAlgorithm
    {
        private static readonly List<Func<string, object?>> Factories = new();

        public static void Register(Func<string, object?> factory)
        {
            lock (Factories)
            {
                Factories.Add(factory);
            }
        }
    }

    public class EllipticCurveAlgorithm : AsymmetricKeyAlgorithm
    {
        public static EllipticCurveAlgorithm? Create(string name) => name.Contains("nistp") ? new EllipticCurveAlgorithm() : null;
    }

    public class Curve25519 : AsymmetricKeyAlgorithm
    {
        public static Curve25519? Create(string name) => name.Contains("25519") ? new Curve25519() : null;
    }

    public static class CryptoHelper
    {
        public static void SetOption(object target, string name, object value)
        {
            if (target is Rebex.Net.SshParameters parameters)
                parameters.Options[name] = value;
        }
    }
}

namespace Rebex.Net
{
    [Flags]
    public enum SshHostKeyAlgorithm
    {
        None = 0,
        RSA = 1,
        ECDsaNistP256 = 2,
        Ed25519 = 4,
        Any = RSA | ECDsaNistP256 | Ed25519
    }

    [Flags]
    public enum SshKeyExchangeAlgorithm
    {
        None = 0,
        DiffieHellmanGroup14SHA256 = 1,
        EcdhSha256 = 2,
        Curve25519 = 4,
        Any = DiffieHellmanGroup14SHA256 | EcdhSha256 | Curve25519
    }

    [Flags]
    public enum SshEncryptionMode
    {
        None = 0,
        AesCbc = 1,
        AesCtr = 2,
        AesGcm = 4,
        Any = AesCbc | AesCtr | AesGcm
    }

    public enum SshPrivateKeyFormat
    {
        Putty,
        OpenSsh,
        Sshcom
    }

    public class SshParameters
    {
        public SshKeyExchangeAlgorithm KeyExchangeAlgorithms { get; set; } = SshKeyExchangeAlgorithm.Any;
        public SshEncryptionMode EncryptionModes { get; set; } = SshEncryptionMode.Any;
        public SshHostKeyAlgorithm HostKeyAlgorithms { get; set; } = SshHostKeyAlgorithm.Any;
        public bool Compression { get; set; }
        internal Dictionary<string, object> Options { get; } = new();
    }

    public class SshFingerprint
    {
        private readonly byte[] keyData;

        internal SshFingerprint(byte[] keyData)
        {
            this.keyData = keyData;
        }

        public byte[] ToArray(SignatureHashAlgorithm algorithm) => algorithm switch
        {
            SignatureHashAlgorithm.MD5 => MD5.HashData(keyData),
            SignatureHashAlgorithm.SHA1 => SHA1.HashData(keyData),
            SignatureHashAlgorithm.Sha384 => SHA384.HashData(keyData),
            SignatureHashAlgorithm.Sha512 => SHA512.HashData(keyData),
            _ => SHA256.HashData(keyData)
        };
    }

    // A key pair as random key material tagged with its algorithm; saved as "<algorithm>:<base64 material>".
    public class SshPrivateKey
    {
        private readonly byte[] keyData;

        public SshPrivateKey(byte[] data)
        {
            var parts = Encoding.ASCII.GetString(data).TrimEnd('\0').Split(':');
            if (parts.Length != 2 || !Enum.TryParse(parts[0], out SshHostKeyAlgorithm algorithm))
                throw new FormatException("Unsupported private key format.");
            KeyAlgorithm = algorithm;
            keyData = Convert.FromBase64String(parts[1]);
        }

        private SshPrivateKey(SshHostKeyAlgorithm algorithm, byte[] keyData)
        {
            KeyAlgorithm = algorithm;
            this.keyData = keyData;
        }

        public SshHostKeyAlgorithm KeyAlgorithm { get; }
        public string? Comment { get; set; }
        public SshFingerprint Fingerprint => new(keyData);

        /// <summary>
        /// Unlike Rebex, which generates a real key pair, this stub only draws 32 random bytes, and
        /// the fingerprint hashes those bytes.
        /// </summary>
        public static SshPrivateKey Generate(SshHostKeyAlgorithm algorithm) => new(algorithm, RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// Unlike Rebex, which writes the chosen format and encrypts under a given password, this
        /// stub ignores both arguments.
        /// </summary>
        public void Save(Stream output, string? password, SshPrivateKeyFormat format)
        {
            var text = Encoding.ASCII.GetBytes($"{KeyAlgorithm}:{Convert.ToBase64String(keyData)}");
            output.Write(text, 0, text.Length);
        }
    }
}

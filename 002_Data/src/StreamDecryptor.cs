/*
 * Builds a read stream that passes source bytes through an RSA public-key block engine with
 * exponent 65537.
 */
using System;
using System.IO;

internal static class StreamDecryptor
{
    private static readonly LargeInteger m_publicExponent = LargeInteger.ValueOf(65537UL);
    private static readonly FileNonceProvider m_fileNonceProvider = new FileNonceProvider();

    /// <summary>
    /// The modulus is the key bytes followed by the decoded IV bytes, read as one positive big
    /// integer. The block buffer is sized to the engine's output block size.
    /// </summary>
    public static Stream WrapDecryptStream(Stream sourceStream, byte[] rgKey, string base64IV)
    {
        byte[] rgIv = Convert.FromBase64String(base64IV);
        byte[] preparedKey = new byte[rgKey.Length + rgIv.Length];
        Buffer.BlockCopy(rgKey, 0, preparedKey, 0, rgKey.Length);
        Buffer.BlockCopy(rgIv, 0, preparedKey, rgKey.Length, rgIv.Length);

        var key = new LargeInteger(1, preparedKey);
        var keyParameters = new RsaKeyParameters(false, key, m_publicExponent);
        var encryptionCipher = new AsymmetricBlockEngine(new RsaCoreEngine(false, keyParameters, false));

        var blockBuffer = new BlockBuffer();
        blockBuffer.Init(encryptionCipher.GetOutputBlockSize());

        return new CipherReadStream(new BlockTransformSource(sourceStream, encryptionCipher), blockBuffer, m_fileNonceProvider, false);
    }
}

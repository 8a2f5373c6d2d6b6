/*
 * Holds mode, padding, key and IV settings and turns them into a CryptoTransformBase for
 * encryption or decryption. CreateCipher first tries a platform SymmetricAlgorithm found by
 * reflection, with the type cached for all instances. If no platform cipher can be made, it builds
 * a managed CBC-over-AES chain. Setters only store values and flag that the platform cipher's
 * properties must be reapplied.
 */
using PadMode = System.Security.Cryptography.PaddingMode;
using Cipher = System.Security.Cryptography.SymmetricAlgorithm;
using CipherMode = System.Security.Cryptography.CipherMode;
using System;
using System.Reflection;

internal sealed class SymmetricCipher
    : IDisposable
{
    private BlockChainingMode m_encryptionType;
    private BlockPaddingMode m_paddingType;

    private byte[] m_key;
    private byte[] m_iv;

    /// <summary>
    /// AlgorithmMarker here stands for a lookup that found nothing.
    /// </summary>
    private static volatile Type m_cipherImplType;

    /// <summary>
    /// Set once the platform cipher could not be created, after which every call goes straight to
    /// the managed path.
    /// </summary>
    private bool m_wholeKeyError;
    private bool m_initializationRequired;
    private Cipher m_defaultCipher;

    public SymmetricCipher()
    {
        // If Cbc equals the field's default, SetMode returns early and leaves the flag unset.
        // CreateCipher still initializes, because the platform cipher starts as null.
        SetMode(BlockChainingMode.Cbc);
    }

    public void Dispose()
    {
        if (m_defaultCipher != null)
        {
            m_defaultCipher.Dispose();
        }
    }

    public BlockChainingMode GetMode()
    {
        return m_encryptionType;
    }

    public void SetMode(BlockChainingMode encryptionType)
    {
        if (m_encryptionType == encryptionType)
        {
            return;
        }

        m_encryptionType = encryptionType;
        m_initializationRequired = true;
    }

    public BlockPaddingMode GetPadding()
    {
        return m_paddingType;
    }

    public void SetPadding(BlockPaddingMode paddingType)
    {
        if (m_paddingType == paddingType)
        {
            return;
        }

        m_paddingType = paddingType;
        m_initializationRequired = true;
    }

    public byte[] GetKey()
    {
        return m_key;
    }

    public void SetKey(byte[] key)
    {
        m_key = key;
        m_initializationRequired = true;
    }

    public byte[] GetIv()
    {
        return m_iv;
    }

    public void SetIv(byte[] iv)
    {
        m_iv = iv;
        m_initializationRequired = true;
    }

    /// <summary>
    /// The marker is stored before the lookup, so a failed lookup is never repeated and later calls
    /// return null at once. On success the found type replaces the marker, and later calls simply
    /// create a new instance of it. A preferred type is tried first, then a fallback; load and
    /// creation exceptions are swallowed.
    /// </summary>
    private static Cipher CreateCipherImpl()
    {
        if (m_cipherImplType != null)
        {
            if (m_cipherImplType == typeof(AlgorithmMarker))
            {
                return null;
            }

            return Activator.CreateInstance(m_cipherImplType) as Cipher;
        }

        m_cipherImplType = typeof(AlgorithmMarker);

        Assembly providerAssembly = null;
        try
        {
            providerAssembly = Assembly.Load(StringResources.Get(1868157410));
        }
        catch
        {
        }

        if (providerAssembly == null)
        {
            return null;
        }

        try
        {
            Type preferredType = providerAssembly.GetType(StringResources.Get(1868157273));
            if (preferredType != null)
            {
                var cipher = Activator.CreateInstance(preferredType) as Cipher;
                m_cipherImplType = preferredType;
                return cipher;
            }
        }
        catch
        {
        }

        try
        {
            Type fallbackType = providerAssembly.GetType(StringResources.Get(1868157085));
            if (fallbackType != null)
            {
                var cipher = Activator.CreateInstance(fallbackType) as Cipher;
                m_cipherImplType = fallbackType;
                return cipher;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Only CBC maps to a platform mode; any other value throws InvalidOperationException.
    /// </summary>
    private static CipherMode GetCipherMode(BlockChainingMode encryptionType)
    {
        if (encryptionType == BlockChainingMode.Cbc)
        {
            return CipherMode.CBC;
        }

        throw new InvalidOperationException(StringResources.Get(1868157091));
    }

    /// <summary>
    /// Only None and Pkcs7 are accepted; any other value throws.
    /// </summary>
    private static PadMode GetPadMode(BlockPaddingMode paddingType)
    {
        switch (paddingType)
        {
            case BlockPaddingMode.None:
                return PadMode.None;

            case BlockPaddingMode.Pkcs7:
                return PadMode.PKCS7;

            default:
                throw new InvalidOperationException(StringResources.Get(1868157132));
        }
    }

    public CryptoTransformBase CreateEncryptor()
    {
        return CreateCipher(true);
    }

    public CryptoTransformBase CreateDecryptor()
    {
        return CreateCipher(false);
    }

    private CryptoTransformBase CreateCipher(bool isEncryption)
    {
        if (!m_wholeKeyError)
        {
            // init is true when a setter has flagged a change or no platform cipher existed yet.
            // In that case the settings are reapplied to the shared instance.
            bool init = m_initializationRequired || m_defaultCipher == null;

            if (m_defaultCipher == null)
            {
                m_defaultCipher = CreateCipherImpl();

                if (m_defaultCipher == null)
                {
                    m_wholeKeyError = true;
                }
            }

            if (m_defaultCipher != null)
            {
                if (init)
                {
                    // GetCipherMode and GetPadMode can throw here for unsupported values, after
                    // Key and IV are already assigned.
                    m_defaultCipher.Key = GetKey();
                    m_defaultCipher.IV = GetIv();
                    m_defaultCipher.Mode = GetCipherMode(GetMode());
                    m_defaultCipher.Padding = GetPadMode(GetPadding());
                }

                return new NativeCryptoTransform(isEncryption ? m_defaultCipher.CreateEncryptor() : m_defaultCipher.CreateDecryptor());
            }
        }

        // The managed path always chains CBC over AES, the only mode GetCipherMode accepts. A
        // padding stage is added only when padding is not None.
        var cipherEngine = new CbcBlockCipher(new AesEngine());
        BufferedCipher symmetricEngine;
        if (GetPadding() != BlockPaddingMode.None)
        {
            symmetricEngine = new PaddedBufferedCipher(cipherEngine, CreatePadding(GetPadding()));
        }
        else
        {
            symmetricEngine = new BufferedCipher(cipherEngine);
        }

        var keyParameter = new KeyParameter(GetKey());
        var cipherParameters = new ParametersWithIV(keyParameter, GetIv());

        symmetricEngine.Initialize(isEncryption, cipherParameters);
        return new BufferedCipherTransform(symmetricEngine);
    }

    /// <summary>
    /// None yields null, although CreateCipher calls this only for other values.
    /// </summary>
    private static IByteChannel CreatePadding(BlockPaddingMode paddingType)
    {
        switch (paddingType)
        {
            case BlockPaddingMode.None:
                return null;

            case BlockPaddingMode.Pkcs7:
                return new Pkcs7Padding();

            default:
                throw new InvalidOperationException(StringResources.Get(1868157132));
        }
    }

    /// <summary>
    /// Sentinel type only; no code here ever instantiates it.
    /// </summary>
    private sealed class AlgorithmMarker
    {
    }
}

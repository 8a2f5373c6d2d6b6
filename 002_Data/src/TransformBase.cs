/*
 * Base for symmetric transforms. Subclasses implement segment processing, flushing and reset, and
 * the virtual helpers here adapt those to whole-array and write-into-output forms. The helpers
 * check that the result fits before copying.
 */
using System;

internal abstract class TransformBase
    : ISymmetricTransform
{
    protected static readonly byte[] EmptyBytes = new byte[0];

    public abstract void Initialize(bool supportEncryption, KeyMaterial parameters);

    public abstract string GetAlgorithmName();
    public abstract int GetBlockSize();
    public abstract int GetOutputSize(int inputLen);
    public abstract int GetInputSize(int inputLen);

    public virtual byte[] ProcessAll(byte[] inputBytes)
    {
        return ProcessSegment(inputBytes, 0, inputBytes.Length);
    }

    public virtual int ProcessBlockTo(byte[] inputArray, byte[] outputBytes, int outputOffset)
    {
        return ProcessBlockInto(inputArray, 0, inputArray.Length, outputBytes, outputOffset);
    }

    /// <summary>
    /// Returns the number of bytes written. A null result from ProcessSegment writes nothing and
    /// returns 0. Throws OutputLengthException when outputOffset plus the result length exceeds the
    /// output array.
    /// </summary>
    public virtual int ProcessBlockInto(byte[] inputBytes, int inputOffset, int inputLen, byte[] outputBytes, int outputOffset)
    {
        byte[] tmpBuf = ProcessSegment(inputBytes, inputOffset, inputLen);
        if (tmpBuf == null)
        {
            return 0;
        }
        if (outputOffset + tmpBuf.Length > outputBytes.Length)
        {
            throw new OutputLengthException(StringResources.Get(1868158772));
        }

        tmpBuf.CopyTo(outputBytes, outputOffset);

        return tmpBuf.Length;
    }

    public virtual byte[] FlushWith(byte[] inputBytes)
    {
        return FlushSegment(inputBytes, 0, inputBytes.Length);
    }

    /// <summary>
    /// Flushes the remaining output and copies it at outputOffset with the same fit check as
    /// ProcessBlockInto.
    /// </summary>
    public virtual int ReadBlock(byte[] outputBytes, int outputOffset)
    {
        byte[] tmpBuf = Flush();

        if (outputOffset + tmpBuf.Length > outputBytes.Length)
        {
            throw new OutputLengthException(StringResources.Get(1868158772));
        }
        tmpBuf.CopyTo(outputBytes, outputOffset);

        return tmpBuf.Length;
    }

    public virtual int ReadBlockTo(byte[] inputArray, byte[] outputBytes, int outputOffset)
    {
        return ReadBlockInto(inputArray, 0, inputArray.Length, outputBytes, outputOffset);
    }

    /// <summary>
    /// Processes the input, then flushes right after what it wrote. If processing writes 32 bytes
    /// at offset 0, the flush starts at offset 32 and the sum of both counts is returned.
    /// </summary>
    public virtual int ReadBlockInto(byte[] inputBytes, int inputOffset, int inputLen, byte[] outputBytes, int outputOffset)
    {
        int count = ProcessBlockInto(inputBytes, inputOffset, inputLen, outputBytes, outputOffset);
        count += ReadBlock(outputBytes, outputOffset + count);

        return count;
    }

    public abstract byte[] ProcessSegment(byte[] inputBytes, int inputOffset, int inputLen);
    public abstract byte[] Flush();
    public abstract byte[] FlushSegment(byte[] inputBytes, int inputOffset, int inputLen);
    public abstract void Reset();
}

/*
 * Abstract block-transform contract: reuse flag, input block size, per-block and final-block
 * transforms, plus a Dispose that does nothing unless overridden.
 */
using System;

internal abstract class CryptoTransformBase
    : IDisposable
{
    public abstract bool IsReusable();
    public abstract int GetInputBlockSize();
    public abstract int TransformBlock(byte[] inputBytes, int inputOffset, int inputLen, byte[] outputBytes, int outputOffset);
    public abstract byte[] TransformFinalBlock(byte[] inputBytes, int inputOffset, int inputLen);

    public virtual void Dispose()
    {
    }
}

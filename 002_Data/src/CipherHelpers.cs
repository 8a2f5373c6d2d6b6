/*
 * Reorders and mixes byte data in fixed-size pieces, and TransformArray runs the same steps in the
 * opposite order. TransformBlocks walks the input as 16-byte blocks, then 4-byte words, then a
 * tail of up to three bytes. Blocks and words are gathered through a byte order table from the
 * supplied function, and each 4-byte word then goes to Packing.Mix32 with one of the Margins
 * values. TransformArray mixes first and then scatters through the same table into a typed array.
 * Both fetch the table at most once per call and clear it and their scratch buffers before
 * returning.
 */
using System;

internal static class CipherHelpers
{
    /// <summary>
    /// Null input gives null, and an empty array gives an empty result. Otherwise the result is a
    /// new array of the input's byte length. For 22 bytes there is one block at 0, one word at 16
    /// and a 2-byte tail at 20. Table entries 0 to 15 serve blocks, and entries 16 to 19 serve
    /// words.
    /// </summary>
    public static byte[] TransformBlocks(Array data, Margins mode, Func<byte[]> function)
    {
        if (data == null)
        {
            return null;
        }

        if (data.Length == 0)
        {
            return (new byte[0]);
        }

        // Buffer.ByteLength counts bytes, not elements, so an int[] of 3 gives 12 and every offset
        // below is in bytes.
        int dataSize = Buffer.ByteLength(data);
        var ret = new byte[dataSize];

        byte[] bytes = null;
        byte[] buffer = null;

        // A byte[] is read in place at the running offset. Any other primitive array is copied
        // piece by piece into a scratch buffer of at most 16 bytes, so reads then start at index
        // 0.
        var bytesOfData = data as byte[];
        if (bytesOfData != null)
        {
            bytes = bytesOfData;
        }
        else
        {
            buffer = new byte[System.Math.Min(dataSize, 16)];
            bytes = buffer;
        }

        int byteOffset = 0;

        byte[] ssOrder = null;
        int blockCount = dataSize / 16;

        if (blockCount > 0)
        {
            // The table is requested here only when at least one full block exists. The word pass
            // requests it only if this pass did not.
            ssOrder = function();

            int iterations = blockCount;
            while (--iterations >= 0)
            {
                int p = 0;
                if (bytesOfData != null)
                {
                    p = byteOffset;
                }
                else
                {
                    Buffer.BlockCopy(data, byteOffset, bytes, 0, 16);
                }

                // Gather step: output byte k of the block is read from block position ssOrder[k].
                int i = byteOffset;
                ret[i++] = bytes[p + ssOrder[0]];
                ret[i++] = bytes[p + ssOrder[1]];
                ret[i++] = bytes[p + ssOrder[2]];
                ret[i++] = bytes[p + ssOrder[3]];
                ret[i++] = bytes[p + ssOrder[4]];
                ret[i++] = bytes[p + ssOrder[5]];
                ret[i++] = bytes[p + ssOrder[6]];
                ret[i++] = bytes[p + ssOrder[7]];
                ret[i++] = bytes[p + ssOrder[8]];
                ret[i++] = bytes[p + ssOrder[9]];
                ret[i++] = bytes[p + ssOrder[10]];
                ret[i++] = bytes[p + ssOrder[11]];
                ret[i++] = bytes[p + ssOrder[12]];
                ret[i++] = bytes[p + ssOrder[13]];
                ret[i++] = bytes[p + ssOrder[14]];
                ret[i++] = bytes[p + ssOrder[15]];

                // Each 4-byte word of the block gets its own margin, in the order Left, Top,
                // Right, Bottom.
                Packing.Mix32(ret, byteOffset, mode.Left);
                Packing.Mix32(ret, byteOffset + 4, mode.Top);
                Packing.Mix32(ret, byteOffset + 8, mode.Right);
                Packing.Mix32(ret, byteOffset + 12, mode.Bottom);

                byteOffset += 16;
            }
        }

        if (byteOffset < dataSize)
        {
            // Fewer than 16 bytes remain, so there are at most three whole words. Each is gathered
            // through entries 16 to 19 and mixed with Left only.
            blockCount = (dataSize - byteOffset) / 4;
            if (blockCount > 0)
            {
                if (ssOrder == null)
                {
                    ssOrder = function();
                }

                int iterations = blockCount;
                while (--iterations >= 0)
                {
                    int p = 0;
                    if (bytesOfData != null)
                    {
                        p = byteOffset;
                    }
                    else
                    {
                        Buffer.BlockCopy(data, byteOffset, bytes, 0, 4);
                    }

                    int i = byteOffset;
                    ret[i++] = bytes[p + ssOrder[16]];
                    ret[i++] = bytes[p + ssOrder[17]];
                    ret[i++] = bytes[p + ssOrder[18]];
                    ret[i++] = bytes[p + ssOrder[19]];

                    Packing.Mix32(ret, byteOffset, mode.Left);

                    byteOffset += 4;
                }
            }
        }

        // The last 0 to 3 bytes are not reordered. They are copied straight across and passed to
        // MixTail with Left.
        int leftOver = dataSize - byteOffset;
        if (leftOver > 0)
        {
            Buffer.BlockCopy(data, byteOffset, ret, byteOffset, leftOver);
            Packing.MixTail(ret, byteOffset, mode.Left);
        }

        if (ssOrder != null)
        {
            Array.Clear(ssOrder, 0, ssOrder.Length);
        }

        if (buffer != null)
        {
            Array.Clear(buffer, 0, buffer.Length);
        }

        return ret;
    }

    /// <summary>
    /// Builds an array of T from data starting at startIndex. It has count / TypeSize&lt;T&gt;.Size
    /// elements, so 10 bytes with T as int gives 2. A startIndex at or past the end returns an
    /// empty array.
    /// </summary>
    public static T[] TransformArray<T>(byte[] data, int startIndex, Margins mode, Func<byte[]> function, bool needCompleteProcessing)
    {
        if (data == null)
        {
            return null;
        }

        if (data.Length - startIndex <= 0)
        {
            return (new T[0]);
        }

        int count = data.Length - startIndex;
        var result = new T[count / TypeSize<T>.Size];
        int byteReadIndex = 0;

        int memberSize = TypeSize<T>.Size;
        var bytes = new byte[System.Math.Min(count, 16)];

        byte[] localData = null;
        byte[] bytesOfResult;

        // When T is byte, table writes go straight into the result at the running offset. For
        // wider types they go to a scratch array at offset 0 and are then block-copied into the
        // result.
        if ((object)result is byte[])
        {
            bytesOfResult = (object)result as byte[];
        }
        else
        {
            localData = new byte[bytes.Length];
            bytesOfResult = localData;
        }

        byte[] ssOrder = null;
        int blockCount = (count - byteReadIndex) / 16;

        if (blockCount > 0)
        {
            ssOrder = function();

            int iterations = blockCount;
            while (--iterations >= 0)
            {
                Array.Copy(data, byteReadIndex + startIndex, bytes, 0, 16);

                Packing.Mix32(bytes, 0, mode.Left);
                Packing.Mix32(bytes, 4, mode.Top);
                Packing.Mix32(bytes, 8, mode.Right);
                Packing.Mix32(bytes, 12, mode.Bottom);

                int p = 0;
                int i = 0;
                if ((object)bytesOfResult == (object)result)
                {
                    i = byteReadIndex;
                }


                // Scatter step: input byte k lands at position ssOrder[k]. This is the counterpart
                // of the gather in TransformBlocks.
                bytesOfResult[i + ssOrder[0]] = bytes[p++];
                bytesOfResult[i + ssOrder[1]] = bytes[p++];
                bytesOfResult[i + ssOrder[2]] = bytes[p++];
                bytesOfResult[i + ssOrder[3]] = bytes[p++];
                bytesOfResult[i + ssOrder[4]] = bytes[p++];
                bytesOfResult[i + ssOrder[5]] = bytes[p++];
                bytesOfResult[i + ssOrder[6]] = bytes[p++];
                bytesOfResult[i + ssOrder[7]] = bytes[p++];
                bytesOfResult[i + ssOrder[8]] = bytes[p++];
                bytesOfResult[i + ssOrder[9]] = bytes[p++];
                bytesOfResult[i + ssOrder[10]] = bytes[p++];
                bytesOfResult[i + ssOrder[11]] = bytes[p++];
                bytesOfResult[i + ssOrder[12]] = bytes[p++];
                bytesOfResult[i + ssOrder[13]] = bytes[p++];
                bytesOfResult[i + ssOrder[14]] = bytes[p++];
                bytesOfResult[i + ssOrder[15]] = bytes[p++];

                if ((object)bytesOfResult != (object)result)
                {
                    Buffer.BlockCopy(bytesOfResult, 0, result, byteReadIndex, 16);
                }

                byteReadIndex += 16;
            }
        }

        // As in TransformBlocks, at most three words follow, using entries 16 to 19 and the Left
        // margin.
        blockCount = (count - byteReadIndex) / 4;
        if (blockCount > 0)
        {
            if (ssOrder == null)
            {
                ssOrder = function();
            }

            int iterations = blockCount;
            while (--iterations >= 0)
            {
                Array.Copy(data, byteReadIndex + startIndex, bytes, 0, 4);

                Packing.Mix32(bytes, 0, mode.Left);

                int p = 0;
                int i = 0;
                if ((object)bytesOfResult == (object)result)
                {
                    i = byteReadIndex;
                }

                bytesOfResult[i + ssOrder[16]] = bytes[p++];
                bytesOfResult[i + ssOrder[17]] = bytes[p++];
                bytesOfResult[i + ssOrder[18]] = bytes[p++];
                bytesOfResult[i + ssOrder[19]] = bytes[p++];

                if ((object)bytesOfResult != (object)result)
                {
                    Buffer.BlockCopy(localData, 0, result, byteReadIndex, 4);
                }

                byteReadIndex += 4;
            }
        }

        int bytesFull = count - byteReadIndex;
        if (bytesFull > 0)
        {
            Array.Copy(data, byteReadIndex + startIndex, bytes, 0, bytesFull);
            Packing.MixTail(bytes, 0, mode.Left);
            Buffer.BlockCopy(bytes, 0, result, byteReadIndex, bytesFull);
        }

        if (ssOrder != null)
        {
            Array.Clear(ssOrder, 0, ssOrder.Length);
        }

        Array.Clear(bytes, 0, bytes.Length);

        if (localData != null)
        {
            Array.Clear(localData, 0, localData.Length);
        }

        // The swap runs only when requested, on a big-endian host, for a non-empty result with
        // elements wider than one byte.
        if (needCompleteProcessing && !BitConverter.IsLittleEndian && result.Length != 0 && memberSize != 1)
        {
            SwapByteOrder<T>(result);
        }

        return result;
    }

    /// <summary>
    /// Reverses the bytes of each element in place, so an int stored as 01 02 03 04 becomes 04 03
    /// 02 01. Floats or doubles whose format is reported as not native are instead rebuilt through
    /// ByteConverter.
    /// </summary>
    private static void SwapByteOrder<T>(T[] result)
    {
        int memberSize = TypeSize<T>.Size;
        if (memberSize == 1)
        {
            return;
        }

        var bytesOfData = new byte[memberSize];
        byte[] tmp = new byte[memberSize];

        for (int i = 0; i < result.Length; i++)
        {
            Buffer.BlockCopy(result, i * memberSize, bytesOfData, 0, memberSize);

            if (typeof(T) == typeof(float) && !SingleFormat.IsNative)
            {
                result[i] = (T)(object)ByteConverter.ToSingle(bytesOfData, 0);
            }
            else if (typeof(T) == typeof(double) && !DoubleFormat.IsNative)
            {
                result[i] = (T)(object)ByteConverter.ToDouble(bytesOfData, 0);
            }
            else
            {
                for (int j = 0; j < memberSize; j++)
                {
                    tmp[memberSize - j - 1] = bytesOfData[j];
                }

                Buffer.BlockCopy(tmp, 0, result, i * memberSize, memberSize);
            }
        }

        Array.Clear(bytesOfData, 0, bytesOfData.Length);
        Array.Clear(tmp, 0, tmp.Length);
    }
}
